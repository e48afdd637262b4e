#!/usr/bin/env bash
# Prepares this machine for the panel STAND-IN (stubs/PanelStandIn), then starts it; `--prepare` only prepares.
# Idempotent: maps the agent's trusted host names to 127.0.0.1 in /etc/hosts, makes a self-signed certificate
# for them and trusts it (update-ca-certificates; ca-certificates-mono syncs it into Mono's store).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
hosts="api.sync-service.example my-api.sync-portal.example my.sync-portal.example cp.sync-service.example download.sync-service.example download.sync-portal.example"
cert=/usr/local/share/ca-certificates/torlelix-panel-stand-in.crt
key=/etc/ssl/private/torlelix-panel-stand-in.key

for host in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
if [ ! -f "$cert" ] || [ ! -f "$key" ]; then
  command -v cert-sync >/dev/null 2>&1 || DEBIAN_FRONTEND=noninteractive apt-get install -y ca-certificates-mono
  san=$(printf 'DNS:%s,' $hosts)
  mkdir -p "$(dirname "$key")"
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=TorleLix panel stand-in" \
    -addext "subjectAltName=${san%,}" -keyout "$key" -out "$cert" 2>/dev/null
fi
update-ca-certificates >/dev/null 2>&1
[ "${1:-}" = "--prepare" ] && exit 0

dll="$here/PanelStandIn/bin/Debug/net10.0/PanelStandIn.dll"
[ -f "$dll" ] || dotnet build "$here/PanelStandIn" >/dev/null
cd "$here/PanelStandIn"
exec dotnet "$dll"
