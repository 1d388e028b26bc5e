#!/usr/bin/env bash
# Installs what is missing, builds, and runs the tests under Xvfb inside a network namespace of
# their own: the Wake-on-LAN test broadcasts, and must never reach the machine's network.
set -euo pipefail
cd "$(dirname "$0")/.."
need=""
for p in mono-devel libgdiplus xvfb xauth iproute2; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
command -v node >/dev/null || need="$need nodejs npm"
if [ -n "$need" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
(cd stubs && npm ci --no-audit --no-fund)
dotnet build tests -c Release
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

ns="brirotec-test-$$"
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
run() { ip netns exec "$ns" "$@"; }
run ip link set lo up
run ip link add wol0 type veth peer name wol1
run ip addr add 10.77.0.1/24 dev wol0
run ip addr add 10.77.0.2/24 dev wol1
run ip link set wol0 up
run ip link set wol1 up
run env BRIROTEC_NETNS=1 MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x800x24" \
  mono "$runner" tests/bin/Release/net48/Tests.dll -parallel none
