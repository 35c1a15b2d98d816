#!/usr/bin/env bash
# The one command: builds everything and runs all tests on a clean checkout, starting what the
# tests need (the private MariaDB, the stand-ins of stubs/ and the programs the tests call).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
export MONO_IOMAP=all
pids=()
cleanup() { for p in "${pids[@]:-}"; do [ -n "$p" ] && kill "$p" 2>/dev/null || true; done; }
trap cleanup EXIT
mkdir -p .run
tools/db.sh
dotnet build Security.sln -nologo -v:q
# Services the tests call: one line (or block) per part, each appends its pid to pids.
# 008 site (tests/VelraVio.Tests; also the AuthServer the 010 site calls) on 127.0.0.1:8080
tools/site.sh 008 8080 && pids+=("$(cat .run/site008/fastcgi.pid)" "$(cat .run/site008/nginx.pid)")
# the 008 site's test copy (tests/VelraVio.Portal.Tests: the portal pages behind the login) on 127.0.0.1:8083, with the
# test-only session module of tests/VelraVio.Portal.TestModule
tools/site.sh 008 8083 test && pids+=("$(cat .run/site008test/warmup.pid)" "$(cat .run/site008test/fastcgi.pid)" "$(cat .run/site008test/nginx.pid)")
# a private slapd on 127.0.0.1:3389 (tests/VelraVio.Portal.Tests: the user import from Active Directory by LDAP)
tools/ldap.sh && pids+=("$(cat .run/ldap/slapd.pid)")
# 009 SSO site (tests/BeldeMex.Tests) on 127.0.0.1:8081
tools/site.sh 009 8081 && pids+=("$(cat .run/site009/fastcgi.pid)" "$(cat .run/site009/nginx.pid)")
# 010 self-service site (tests/BellaFen.Tests) on 127.0.0.1:8082
tools/site.sh 010 8082 && pids+=("$(cat .run/site010/fastcgi.pid)" "$(cat .run/site010/nginx.pid)")

# 003 CymeDor API (tests/CymeDor.Tests) on 127.0.0.1:5080, with the stand-ins it sends to: Twilio REST API
# (stubs/TwilioApi, 8090) and SMTP sink (stubs/SmtpSink, 8025, recording into .run/smtp-sink.jsonl)
python3 stubs/TwilioApi/twilio_api.py 8090 & pids+=($!)
# push relay and FCM stand-in (stubs/PushRelay, 8091) for CymeDor's push and FIDO push (tests/CymeDor.Fido.Tests)
python3 stubs/PushRelay/push_relay.py 8091 & pids+=($!)
: > .run/smtp-sink.jsonl; /usr/bin/python3 stubs/SmtpSink/smtp_sink.py 8025 .run/smtp-sink.jsonl & pids+=($!)
(cd src/CymeDor/bin/Debug/net10.0 && exec dotnet CymeDor.dll --urls http://127.0.0.1:5080) > .run/cymedor.log 2>&1 & pids+=($!)
for port in 8090 8025 5080; do
  for i in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.5; done
done
curl -sf -o /dev/null http://127.0.0.1:5080/api/Home || { echo "CymeDor did not start, see .run/cymedor.log" >&2; exit 1; }

dotnet test Security.sln --no-build -nologo
