#!/usr/bin/env bash
# Starts the stand-in gateway on this machine, then the example with standard input passed on.
# Arguments go to the gateway (e.g. --limit 1). Stops the gateway when the example ends.
set -euo pipefail
cd "$(dirname "$0")/.."
port="${GATEWAY_PORT:-8765}"
key="${CLARA_GATEWAY_API_KEY:-dev-key}"
dotnet build -v q -nologo stubs/Gateway/Gateway.csproj >&2
dotnet build -v q -nologo example/Example.csproj >&2
dotnet stubs/Gateway/bin/Debug/net10.0/Gateway.dll --port "$port" --api-key "$key" "$@" >&2 &
gateway=$!
trap 'kill $gateway 2>/dev/null' EXIT
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.1
done
CLARA_GATEWAY_URL="http://127.0.0.1:$port" CLARA_GATEWAY_API_KEY="$key" dotnet example/bin/Debug/net10.0/Example.dll
