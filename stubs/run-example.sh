#!/usr/bin/env bash
# Runs the built service on the example agent installation (stubs/example) with the Windows host stand-ins,
# in a scratch copy so that the repository stays clean. Usage: bash stubs/run-example.sh [scratch folder] [servers]
# The agent runs at most ten monitors: the apps of the application servers (IIS, Exchange, SharePoint, cluster,
# Hyper-V, BizTalk, AD, Skype) are a second app list, example/APPDetails.servers.txt, chosen by "servers".
# The service stays in the foreground until stopped (Ctrl+C, or kill -TERM the mono process).
set -euo pipefail
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
exe="$(dirname "$stubs")/src/bin/Release/net48/GalreTix.exe"
dotnet build "$stubs/../src/GalreTix.csproj" -c Release >/dev/null
scratch=${1:-$(mktemp -d /tmp/galretix-example.XXXX)}
mkdir -p "$scratch" && scratch=$(cd "$scratch" && pwd)
cp -r "$stubs/example/agent" "$stubs/example/registry" "$scratch/"
mkdir -p "$scratch/agent/Monitoring/bin/AppBin" && cp "$(dirname "$exe")"/*.xml "$scratch/agent/Monitoring/bin/AppBin/"   # as the installer does
[ "${2:-}" = servers ] && cp "$stubs/example/APPDetails.servers.txt" "$scratch/agent/Monitoring/Apps/APPDetails.txt"
ln -s Monitoring "$scratch/agent/monitoring"   # Windows paths are case-insensitive: the code also spells it "monitoring"
ln -s AppBin "$scratch/agent/Monitoring/bin/Appbin"   # and "Appbin" (WinBackup and IIS copy their conf files there)
for dll in Lower Higher; do
  dotnet build "$stubs/CryptoUtil/$dll" -c Release -o "$scratch/agent/Monitoring/bin/Site24x7CryptoUtil" >/dev/null
done
sed -i "s|@AGENT_DIR@|$scratch/agent/|" "$scratch/registry/LocalMachine/software/wow6432node/welrerel/windowsmonitoringagent/values.xml"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$scratch/registry" HOST_STANDIN_DIR="${HOST_STANDIN_DIR:-$stubs/host}"
export PATH="$stubs/bin:$PATH"
echo "agent folder: $scratch/agent (data: Monitoring/bin/AppData, log: Monitoring/logs/Details/AppsLog.txt)"
exec mono-service --debug -d:"$(dirname "$exe")" -l:"$scratch/service.lock" "$exe"
