#!/usr/bin/env bash
# Assembles a WebForms site folder (markup, web.config, Global.asax, bin/ with every DLL) under
# .run/siteSITE/www and serves it on 127.0.0.1:PORT: fastcgi-mono-server4 on 127.0.0.1:PORT+1000
# behind nginx with its own config, pid and log files under .run/siteSITE/.
#   tools/site.sh SITE PORT [test]   SITE: 008 | 009 | 010 (builds the site's project if it isn't built)
#   tools/site.sh stop SITE [test]   stops that site
# With "test" (008 only) the copy is the portal's test copy (.run/site008test, port 8083 in the tests): it
# also loads the test-only module of tests/VelraVio.Portal.TestModule, which puts a signed-in portal
# session into Session for a request with the header X-Test-Partner-User. The site
# without "test" never loads it.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"

stop_site() {
  local run="$root/.run/site$1" p
  for p in warmup fastcgi nginx; do
    if [ -f "$run/$p.pid" ]; then kill "$(cat "$run/$p.pid")" 2>/dev/null || true; rm -f "$run/$p.pid"; fi
  done
}

if [ "${1:-}" = stop ]; then stop_site "${2:?usage: tools/site.sh stop SITE [test]}${3:-}"; exit 0; fi
site=${1:?usage: tools/site.sh SITE PORT [test]}
port=${2:?usage: tools/site.sh SITE PORT [test]}
variant=${3:-}
[ -z "$variant" ] || [ "$variant:$site" = test:008 ] || { echo "only the 008 site has a test copy" >&2; exit 2; }
run="$root/.run/site$site$variant"
www="$run/www"
stop_site "$site$variant"
rm -rf "$www"
mkdir -p "$www/bin" "$run/tmp"

# copy_markup FROM TO: everything but code, project files and build output.
copy_markup() {
  mkdir -p "$2"
  rsync -a --exclude=bin --exclude=obj --exclude='*.cs' --exclude='*.csproj' --exclude='*.resx' \
    --exclude=App_GlobalResources "$1/" "$2/"
}
# copy_bin PROJECT.csproj: builds the project if its output is missing, copies its DLLs to bin/.
copy_bin() {
  local out
  out="$(dirname "$1")/bin/Debug/net48"
  ls "$out"/*.dll >/dev/null 2>&1 || dotnet build "$1" -nologo -v:q >/dev/null
  cp "$out"/*.dll "$www/bin/"
}

case "$site" in
  008)
    src=src
    copy_markup "$src/VelraVio" "$www"
    copy_markup "$src/AuthServerAPIHTML" "$www/AuthServer"
    copy_markup "$src/AuthServerAPIREST" "$www/AuthServer/REST"
    # SOAP doors: the .svc/.asmx files under AuthServer/, their assemblies in bin/ (before the doors' own, which are copied last)
    for p in AuthServerAPISOA PribeRio DalriTra EvbeVan DirectorySyncServiceLib EventLogSyncServiceLib; do
      copy_markup "$src/$p" "$www/AuthServer"; copy_bin "$src/$p/$p.csproj"
    done
    copy_bin "$src/AuthServerAPIHTML/AuthServerAPIHTML.csproj"
    copy_bin "$src/AuthServerAPIREST/AuthServerAPIREST.csproj"
    if [ "$variant" = test ]; then
      # The test copy: the test-only session module in bin/ and registered in its web.config.
      copy_bin tests/VelraVio.Portal.TestModule/VelraVio.Portal.TestModule.csproj
      sed -i 's|</httpModules>|  <add name="TestSessionModule" type="VelraVio.Portal.TestModule.TestSessionModule, VelraVio.Portal.TestModule" />\n    </httpModules>|' "$www/web.config"
      grep -q TestSessionModule "$www/web.config" || { echo "web.config has no httpModules section" >&2; exit 1; }
      # Its licence file lives outside the site (a licence saved by aboutlic.aspx restarts no site); none ships.
      rm -rf "$run/licence"; mkdir -p "$run/licence"
      sed -i -e 's|key="IGNORE.MfaServerLicence.FilePath" value=""|key="IGNORE.MfaServerLicence.FilePath" value="'"$run/licence"'"|' \
        -e 's|key="IGNORE.MfaServerLicence.Filename" value=""|key="IGNORE.MfaServerLicence.Filename" value="site.lic"|' "$www/web.config"
    fi
    ;;
  009)
    src=src/BeldeMex
    copy_markup "$src" "$www"
    copy_bin "$src/BeldeMex.csproj"
    ;;
  010)
    src=src/BellaFen
    copy_markup "$src" "$www"
    copy_bin "$src/BellaFen.csproj"
    # Texts: loaded with Assembly.Load("App_GlobalResources") as resource Resources.Strings.
    resgen "$src/App_GlobalResources/Strings.resx" "$run/tmp/Resources.Strings.resources" >/dev/null
    al -nologo -out:"$www/bin/App_GlobalResources.dll" -embed:"$run/tmp/Resources.Strings.resources" >/dev/null
    ;;
  *) echo "unknown site $site" >&2; exit 2 ;;
esac

cat > "$run/nginx.conf" <<EOF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 256; }
http {
  access_log $run/nginx-access.log;
  client_body_temp_path $run/tmp/body;
  fastcgi_temp_path $run/tmp/fastcgi;
  proxy_temp_path $run/tmp/proxy;
  uwsgi_temp_path $run/tmp/uwsgi;
  scgi_temp_path $run/tmp/scgi;
  include /etc/nginx/mime.types;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:$port;
    root $www;
    location / {
      fastcgi_pass 127.0.0.1:$((port + 1000));
      # the first request of a page waits while Mono compiles it
      fastcgi_read_timeout 300s;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
EOF
# Mono compiles pages into $TMPDIR/USER-temp-aspnet-0/HASH, the hash taken from the address it serves, the same
# for every worktree's copy on that port, and a site starting there clears it: each copy keeps its own under $run.
mkdir -p "$run/tmp/aspnet"
MONO_IOMAP=all TMPDIR="$run/tmp/aspnet" nohup fastcgi-mono-server4 /applications=/:"$www" /socket=tcp:127.0.0.1:$((port + 1000)) \
  >"$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" -g 'daemon on;'
# Ready when the application answers (nginx says 502 until fastcgi listens).
for _ in $(seq 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/" || true)
  [ "$code" != 000 ] && [ "$code" != 502 ] && break
  sleep 1
done
# The test copy: each portal page compiles on its first request (web.config batch="false"), one at a time, 1-2 s each.
# A warm-up in the background asks once for every page of the site's root (anonymous: it compiles, then sends to the
# login), so the tests find most pages compiled.
if [ "$variant" = test ]; then
  (cd "$www" && for page in *.aspx; do
    curl -s -o /dev/null -m 300 "http://127.0.0.1:$port/$page" || true
  done) >/dev/null 2>&1 &
  echo $! > "$run/warmup.pid"
fi
echo "site $site on http://127.0.0.1:$port/ (pids in $run, logs fastcgi.log nginx-error.log)"
