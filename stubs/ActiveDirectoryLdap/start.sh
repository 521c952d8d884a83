#!/bin/sh
# Stand-in for the Active Directory domain's LDAP service (host: the domain controllers), as read by part 001's server
# discovery (DirectoryEntry "LDAP://<DomainName>", DirectorySearcher for computer objects): Debian's slapd (packages
# slapd, ldap-utils) with the few Active Directory attributes the search reads (computer.schema) and the entries of
# domain.ldif. An empty search base is answered from dc=corp,dc=example, as a domain controller answers from its domain.
# Bind with the DN cn=monitor,dc=corp,dc=example and password monitor (Active Directory accepts DN binds too).
# Usage: start.sh [port] [data dir]   -> prints "LDAP stand-in listening on ldap://127.0.0.1:<port>/" and runs in the background.
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-3389}
data=${2:-/tmp/ldap-standin-$port}
rm -rf "$data" && mkdir -p "$data/db"
cat > "$data/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/computer.schema
pidfile $data/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
defaultsearchbase "dc=corp,dc=example"
database mdb
suffix "dc=corp,dc=example"
rootdn "cn=admin,dc=corp,dc=example"
directory $data/db
access to * by * read
CONF
slapadd -q -f "$data/slapd.conf" -l "$here/domain.ldif"
slapd -f "$data/slapd.conf" -h "ldap://127.0.0.1:$port/"
echo "LDAP stand-in listening on ldap://127.0.0.1:$port/ (pid $(cat "$data/slapd.pid"))"
