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
# 010 self-service site (tests/BellaFen.Tests) on 127.0.0.1:8082
tools/site.sh 010 8082 && pids+=("$(cat .run/site010/fastcgi.pid)" "$(cat .run/site010/nginx.pid)")

dotnet test Security.sln --no-build -nologo
