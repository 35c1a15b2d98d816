#!/usr/bin/env bash
# Installs the Debian packages the build, the tests and the sites need.
set -euo pipefail
pkgs="mono-complete mono-fastcgi-server4 nginx-light mariadb-server python3-aiosmtpd slapd ldap-utils"
missing=""
for p in $pkgs; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi
