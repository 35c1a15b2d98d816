#!/usr/bin/env bash
# Starts a private OpenLDAP (Debian's slapd) on 127.0.0.1:3389 (data under .run/ldap) with a small
# directory for the portal's Active Directory user import: base dc=sylelio,dc=test, administrator
# cn=admin,dc=sylelio,dc=test (password admin), users under ou=people and groups under ou=groups.
# An AD-like schema gives users and groups the attributes the import reads and searches by
# (objectCategory person/group, objectClass user/group, sAMAccountName, memberOf, and the
# distinguishedName that AD keeps as an attribute of each entry).
#   tools/ldap.sh         start (if not running) and reload the directory
#   tools/ldap.sh stop    stop it
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/.run/ldap"
url=ldap://127.0.0.1:3389/
base="dc=sylelio,dc=test"
admin="cn=admin,$base"
if [ "${1:-}" = stop ]; then
  [ -f "$run/slapd.pid" ] && kill "$(cat "$run/slapd.pid")" 2>/dev/null || true
  exit 0
fi
[ -f "$run/slapd.pid" ] && kill "$(cat "$run/slapd.pid")" 2>/dev/null && sleep 1 || true
rm -rf "$run"
mkdir -p "$run/data"

# the attributes and classes of Active Directory that the import uses
cat > "$run/ad.schema" <<SCHEMA
attributetype ( 1.2.840.113556.1.4.221 NAME 'sAMAccountName'
  EQUALITY caseIgnoreMatch SUBSTR caseIgnoreSubstringsMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )
attributetype ( 1.2.840.113556.1.4.782 NAME 'objectCategory'
  EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )
attributetype ( 1.2.840.113556.1.2.102 NAME 'memberOf'
  EQUALITY distinguishedNameMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.12 )
objectclass ( 1.2.840.113556.1.5.9 NAME 'user' SUP inetOrgPerson STRUCTURAL
  MAY ( sAMAccountName \$ objectCategory \$ memberOf \$ distinguishedName ) )
objectclass ( 1.2.840.113556.1.5.8 NAME 'group' SUP top STRUCTURAL MUST cn
  MAY ( member \$ objectCategory \$ sAMAccountName \$ description \$ distinguishedName ) )
SCHEMA

cat > "$run/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $run/ad.schema
pidfile $run/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "$base"
rootdn "$admin"
rootpw admin
directory $run/data
CONF

slapd -f "$run/slapd.conf" -h "$url" >"$run/slapd.log" 2>&1
for _ in $(seq 30); do ldapsearch -x -H "$url" -b "" -s base >/dev/null 2>&1 && break; sleep 0.5; done

# the directory: two users in group Sales, one user outside it
ldapadd -x -H "$url" -D "$admin" -w admin >/dev/null <<LDIF
dn: $base
objectClass: dcObject
objectClass: organization
dc: sylelio
o: SyleLio test directory

dn: ou=people,$base
objectClass: organizationalUnit
ou: people

dn: ou=groups,$base
objectClass: organizationalUnit
ou: groups

dn: cn=Sales,ou=groups,$base
objectClass: group
cn: Sales
objectCategory: group
distinguishedName: cn=Sales,ou=groups,$base
member: uid=ann,ou=people,$base
member: uid=bob,ou=people,$base

dn: uid=ann,ou=people,$base
objectClass: user
uid: ann
cn: Ann Archer
sn: Archer
givenName: Ann
sAMAccountName: ann
objectCategory: person
mail: ann@sylelio.test
mobile: +12015550141
memberOf: cn=Sales,ou=groups,$base

dn: uid=bob,ou=people,$base
objectClass: user
uid: bob
cn: Bob Baker
sn: Baker
givenName: Bob
sAMAccountName: bob
objectCategory: person
mail: bob@sylelio.test
mobile: +12015550142
memberOf: cn=Sales,ou=groups,$base

dn: uid=carl,ou=people,$base
objectClass: user
uid: carl
cn: Carl Cole
sn: Cole
givenName: Carl
sAMAccountName: carl
objectCategory: person
mail: carl@sylelio.test
LDIF
echo "slapd on $url: base $base, bind $admin / admin"
