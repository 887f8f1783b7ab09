#!/usr/bin/env bash
# Runs the built service on the example agent installation (stubs/example) with the Windows host stand-ins,
# in a scratch copy so that the repository stays clean. Usage: bash stubs/run-example.sh [scratch folder]
# The service stays in the foreground until stopped (Ctrl+C, or kill -TERM the mono process).
set -euo pipefail
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
exe="$(dirname "$stubs")/src/bin/Release/net48/GalreTix.exe"
dotnet build "$stubs/../src/GalreTix.csproj" -c Release >/dev/null
scratch=${1:-$(mktemp -d /tmp/galretix-example.XXXX)}
mkdir -p "$scratch" && scratch=$(cd "$scratch" && pwd)
cp -r "$stubs/example/agent" "$stubs/example/registry" "$scratch/"
ln -s Monitoring "$scratch/agent/monitoring"   # Windows paths are case-insensitive: the code also spells it "monitoring"
for dll in Lower Higher; do
  dotnet build "$stubs/CryptoUtil/$dll" -c Release -o "$scratch/agent/Monitoring/bin/Site24x7CryptoUtil" >/dev/null
done
sed -i "s|@AGENT_DIR@|$scratch/agent/|" "$scratch/registry/LocalMachine/software/wow6432node/welrerel/windowsmonitoringagent/values.xml"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$scratch/registry" HOST_STANDIN_DIR="${HOST_STANDIN_DIR:-$stubs/host}"
export PATH="$stubs/bin:$PATH"
echo "agent folder: $scratch/agent (data: Monitoring/bin/AppData, log: Monitoring/logs/Details/AppsLog.txt)"
exec mono-service --debug -d:"$(dirname "$exe")" -l:"$scratch/service.lock" "$exe"
