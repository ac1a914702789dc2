#!/usr/bin/env bash
# Runs a command beside the stand-in of stubs/KeyVaultStandIn (Key Vault, Entra ID token endpoint,
# managed identity endpoint) on 127.0.0.1, then stops the stand-in.
#   bash stubs/with-standin.sh COMMAND...
# It makes a TLS certificate for localhost and trusts it system-wide (needs root), and a client
# certificate for sign-in by certificate. The command gets in its environment:
#   IDENTITY_ENDPOINT, IDENTITY_HEADER   the managed identity endpoint (read by AppAuthentication)
#   KEYVAULT_STANDIN_SECRETS             the JSON file of secret values, read on each request
#   KEYVAULT_STANDIN_CLIENT_PFX          the client certificate with its key (no password)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=${KEYVAULT_STANDIN_WORK:-${TMPDIR:-/tmp}/keyvault-standin}
http_port=${KEYVAULT_STANDIN_HTTP_PORT:-47801}
https_port=${KEYVAULT_STANDIN_HTTPS_PORT:-47802}
mkdir -p "$work"

if [ ! -f "$work/tls.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$work/tls.key" -out "$work/tls.crt" 2>/dev/null
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=standin-client \
    -keyout "$work/client.key" -out "$work/client.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -in "$work/client.crt" -inkey "$work/client.key" -out "$work/client.pfx"
fi
cp "$work/tls.crt" /usr/local/share/ca-certificates/keyvault-standin.crt
update-ca-certificates >/dev/null 2>&1
[ -f "$work/secrets.json" ] || echo '{}' > "$work/secrets.json"
identity_header=$(openssl rand -hex 16)

dotnet build "$here/KeyVaultStandIn" -c Release -o "$work/bin" -v q -nologo >/dev/null
dotnet "$work/bin/KeyVaultStandIn.dll" --http-port "$http_port" --https-port "$https_port" \
  --tls-cert "$work/tls.crt" --tls-key "$work/tls.key" --secrets "$work/secrets.json" \
  --client-id standin-client-id --client-secret standin-client-secret --client-cert "$work/client.crt" \
  --identity-header "$identity_header" --mi-client-id standin-mi-client-id &
standin=$!
trap 'kill $standin 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
  curl -s -o /dev/null "http://127.0.0.1:$http_port/secrets/ready" && break
  sleep 0.5
done

export IDENTITY_ENDPOINT="http://127.0.0.1:$http_port/msi/token" IDENTITY_HEADER="$identity_header"
export KEYVAULT_STANDIN_SECRETS="$work/secrets.json" KEYVAULT_STANDIN_CLIENT_PFX="$work/client.pfx"
"$@"
