#!/bin/bash
# Stand-in for installing and starting the Torritix service, used to try and test it on this machine:
# builds everything, installs it into the run folder with the install stand-in, starts the support
# server stand-in (log in <run>/support-server.log) and runs the service in the foreground under mono-service.
# Stop with Ctrl-C or `kill -TERM <pid of mono-service>` (or of this script): the service's OnStop runs.
# Settings: PHOME_RUN_DIR (default <repo>/run), PHOME_PORT (8088), PHOME_LATEST_VERSION (2.0.0.0).
# OME data for the stand-in: <run>/ome/devices.json, alerts.json and inventory/<ServiceTag>.json.
set -eu
root="$(cd "$(dirname "$0")/.." && pwd)"
run="${PHOME_RUN_DIR:-$root/run}"
port="${PHOME_PORT:-8088}"
version="${PHOME_LATEST_VERSION:-2.0.0.0}"
install="$run/install"

dotnet build "$root/PhomePlugin.slnx" -nologo -v q
mkdir -p "$install" "$run/logs" "$run/ome/inventory"
for list in devices alerts; do [ -f "$run/ome/$list.json" ] || echo '[]' > "$run/ome/$list.json"; done
cp -r "$root/src/bin/Debug/net48/." "$install/"
cp "$root/stubs/CustomInstallActions/bin/Debug/net48/Torritix.Services.PHome.CustomInstallActions.exe" "$install/"

first=""
[ -d "$run/registry" ] || first="ID=1"
export MONO_REGISTRY_PATH="$run/registry" MONO_EVENTLOG_TYPE="local:$run/eventlog"
mono "$install/Torritix.Services.PHome.CustomInstallActions.exe" install "InstallDir=$install/" "LogDir=$run/logs" \
    "PhoneHomeURL=http://127.0.0.1:$port/" "OMEServiceURL=http://127.0.0.1:$port/ome/" IsFreshInstall=0 \
    OMEQueryRateMinutes=1 CaseQueryRateMinutes=1 MaxLogDays=30 AssetInventoryRateDays=7 \
    LogFileLevel=INFO WindowsEventLogLevel=WARN $first

mono "$root/stubs/SupportServer/bin/Debug/net48/SupportServer.exe" "$port" "$version" "$run/ome" > "$run/support-server.log" 2>&1 &
support=$!
trap 'kill "$support" 2> /dev/null || true' EXIT
for i in $(seq 50); do grep -q listening "$run/support-server.log" && break; sleep 0.2; done

# Started in the background and waited for, so that a signal to this script reaches mono-service.
mono-service --no-daemon "-l:$run/service.lock" "$install/PhomePluginWindowsService.exe" &
service=$!
trap 'kill -TERM "$service" 2> /dev/null || true' INT TERM
code=0
wait "$service" || code=$?
while kill -0 "$service" 2> /dev/null; do code=0; wait "$service" || code=$?; done
exit "$code"
