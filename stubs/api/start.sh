#!/usr/bin/env bash
# Starts (or stops, with "stop") the stand-in for the product's web API on 127.0.0.1 over HTTPS.
# The code's own endpoint names (api.vendor.example, app-api.vendor.example, cdn.vendor.example) are pointed at this
# machine in /etc/hosts, and a certificate made here for them is trusted by the system and by Mono (cert-sync).
# Settings: GARSAVIA_API_PORT (default 443), GARSAVIA_API_DATA (default stubs/api/data).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${GARSAVIA_API_PORT:-443}
data=${GARSAVIA_API_DATA:-$here/data}
names="api.vendor.example app-api.vendor.example cdn.vendor.example"
if [ "${1:-}" = stop ]; then
  [ -f "$data/server.pid" ] && kill "$(cat "$data/server.pid")" 2>/dev/null || true
  exit 0
fi
mkdir -p "$data/tls"
tls=$data/tls
if [ ! -f "$tls/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Garsavia API stand-in CA" \
    -keyout "$tls/ca.key" -out "$tls/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.vendor.example" -keyout "$tls/server.key" -out "$tls/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' $names)IP:127.0.0.1" > "$tls/san.ext"
  openssl x509 -req -in "$tls/server.csr" -CA "$tls/ca.pem" -CAkey "$tls/ca.key" -CAcreateserial -days 30 \
    -extfile "$tls/san.ext" -out "$tls/server.pem" 2>/dev/null
fi
if ! cmp -s "$tls/ca.pem" /usr/local/share/ca-certificates/garsavia-api-standin.crt; then
  cp "$tls/ca.pem" /usr/local/share/ca-certificates/garsavia-api-standin.crt
  update-ca-certificates >/dev/null 2>&1
  if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true; fi
fi
# Mono sets its store path in two steps without a lock: threads making a process's first TLS connections at once can
# keep /usr/share/.mono or .../new-certs/new-certs for good instead of .../new-certs; both lead to the same store here
if [ -d /usr/share/.mono/new-certs ]; then ln -sfn new-certs/Trust /usr/share/.mono/Trust; ln -sfn . /usr/share/.mono/new-certs/new-certs; fi
grep -q "app-api.vendor.example" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts
[ -f "$data/server.pid" ] && kill "$(cat "$data/server.pid")" 2>/dev/null || true
nohup python3 "$here/server.py" --port "$port" --cert "$tls/server.pem" --key "$tls/server.key" --data "$data" \
  > "$data/server.log" 2>&1 &
echo $! > "$data/server.pid"
for _ in $(seq 50); do
  curl -sf "https://api.vendor.example:$port/health-check" >/dev/null 2>&1 && exit 0
  sleep 0.2
done
echo "web API stand-in did not start: see $data/server.log" >&2
exit 1
