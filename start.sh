#!/usr/bin/env bash
# Starts what the program needs on this machine (PostgreSQL with the schema, Mosquitto, OpenSSH for the fax NAS,
# the stand-in servers), then the worker; Ctrl-C stops the worker and everything this script started.
set -euo pipefail
cd "$(dirname "$0")"

started=()
for service in postgres mosquitto sshd; do pgrep -x $service >/dev/null || started+=($service); done
stop() {
    [ -z "${stubs:-}" ] || { kill $stubs 2>/dev/null; wait $stubs 2>/dev/null || true; }
    for service in "${started[@]}"; do
        if [ $service = postgres ]; then pg_ctlcluster $(pg_lsclusters -h | awk 'NR==1 {print $1" "$2}') stop; else pkill -x $service || true; fi
    done
}
trap stop EXIT

bash .ci/services
dotnet build Lantelin.Cloud.slnx -v q -nologo
dotnet stubs/Servers/bin/Debug/net10.0/Stubs.Servers.dll &
stubs=$!
dotnet worker/bin/Debug/net10.0/Lantelin.Cloud.Worker.dll
