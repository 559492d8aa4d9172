#!/usr/bin/env bash
# Starts (or stops, with "stop") the stand-in for the Active Directory domain controller: OpenLDAP slapd on
# 127.0.0.1 with the AD schema subset (ad.schema) and the seed domain (seed.ldif). A fresh database is made from the
# seed when none exists (or with "reset"). The domain controller's name is pointed at this machine in /etc/hosts.
# Settings: GARSAVIA_AD_PORT (389), GARSAVIA_AD_DATA (stubs/ad/data), GARSAVIA_AD_HOST (dc01.garsavia.test),
#           GARSAVIA_AD_PASSWORD (password of CN=Administrator,CN=Users,...).
#           GARSAVIA_AD_SEED (seed.ldif; empty.ldif for a domain with only its standard containers).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${GARSAVIA_AD_PORT:-389}
data=${GARSAVIA_AD_DATA:-$here/data}
host=${GARSAVIA_AD_HOST:-dc01.garsavia.test}
base="DC=garsavia,DC=test"
stop() { [ -f "$data/slapd.pid" ] && kill "$(cat "$data/slapd.pid")" 2>/dev/null && sleep 0.5 || true; }
stop
[ "${1:-}" = stop ] && exit 0
[ "${1:-}" = reset ] && rm -rf "$data/db"
mkdir -p "$data"
sed -e "s|@HERE@|$here|g; s|@DATA@|$data|g; s|@BASE@|$base|g; s|@ROOTPW@|${GARSAVIA_AD_PASSWORD:-Garsavia-AD-1}|g" \
  "$here/slapd.conf.in" > "$data/slapd.conf"
cat > "$data/rootdse.ldif" <<EOR
dn:
objectClass: rootDseAttributes
defaultNamingContext: $base
rootDomainNamingContext: $base
configurationNamingContext: CN=Configuration,$base
schemaNamingContext: CN=Schema,CN=Configuration,$base
dNSHostName: $host
EOR
if [ ! -d "$data/db" ]; then
  mkdir -p "$data/db"
  slapadd -q -f "$data/slapd.conf" -l "${GARSAVIA_AD_SEED:-$here/seed.ldif}"
fi
grep -q " $host" /etc/hosts || echo "127.0.0.1 $host garsavia.test" >> /etc/hosts
# The directory runs under the name of the domain controller's directory process (lsass), as programs look it up by name.
[ -x "$data/lsass" ] || cp "$(command -v slapd)" "$data/lsass"
"$data/lsass" -f "$data/slapd.conf" -h "ldap://127.0.0.1:$port/"
for _ in $(seq 50); do
  ldapsearch -x -H "ldap://127.0.0.1:$port" -b "" -s base >/dev/null 2>&1 && exit 0
  sleep 0.2
done
echo "AD stand-in did not start" >&2
exit 1
