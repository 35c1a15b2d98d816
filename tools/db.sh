#!/usr/bin/env bash
# Starts a private MariaDB on 127.0.0.1:3307 (data under .run/mariadb), then creates the
# databases MfaDb and fidomds afresh and loads database/MfaDb.sql and database/MfaDbSeed.sql.
#   tools/db.sh         start (if not running) and reload
#   tools/db.sh stop    stop it
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/.run/mariadb"
sock="$run/mysqld.sock"
mysql() { command mysql --protocol=socket -S "$sock" -uroot "$@"; }
if [ "${1:-}" = stop ]; then
  [ -f "$run/mysqld.pid" ] && kill "$(cat "$run/mysqld.pid")" 2>/dev/null || true
  exit 0
fi
mkdir -p "$run"
if [ ! -d "$run/data/mysql" ]; then
  mariadb-install-db --no-defaults --datadir="$run/data" --auth-root-authentication-method=normal \
    --user="$(id -un)" >"$run/install.log" 2>&1
fi
if ! mysql -e 'select 1' >/dev/null 2>&1; then
  mariadbd --no-defaults --datadir="$run/data" --socket="$sock" --pid-file="$run/mysqld.pid" \
    --port=3307 --bind-address=127.0.0.1 --user="$(id -un)" --lower-case-table-names=1 \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_unicode_ci \
    >"$run/mysqld.log" 2>&1 &
  for _ in $(seq 60); do mysql -e 'select 1' >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE USER IF NOT EXISTS 'mfa'@'127.0.0.1' IDENTIFIED BY 'mfa';
  DROP DATABASE IF EXISTS MfaDb; CREATE DATABASE MfaDb;
  DROP DATABASE IF EXISTS fidomds; CREATE DATABASE fidomds;
  GRANT ALL ON *.* TO 'mfa'@'127.0.0.1'; FLUSH PRIVILEGES;"
for f in "$root/database/MfaDb.sql" "$root/database/MfaDbSeed.sql"; do
  [ -f "$f" ] && mysql MfaDb < "$f"
done
echo "MariaDB on 127.0.0.1:3307 (user mfa, password mfa): MfaDb and fidomds loaded"
