#!/usr/bin/env bash
# Starts the services and stand-in servers the program needs on this machine, then the worker; Ctrl-C stops them all.
set -euo pipefail
cd "$(dirname "$0")"

bash .ci/services
dotnet build Lantelin.Cloud.slnx -v q -nologo

dotnet stubs/Servers/bin/Debug/net10.0/Stubs.Servers.dll &
stubs=$!
trap 'kill $stubs 2>/dev/null; wait $stubs 2>/dev/null' EXIT
dotnet worker/bin/Debug/net10.0/Lantelin.Cloud.Worker.dll
