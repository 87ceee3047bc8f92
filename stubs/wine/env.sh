# Wine harness (stand-in for the Windows host): sourced by run.sh and test.sh. Installs Wine when
# missing, makes a Windows 10 prefix in .wine/ (or $WINEPREFIX) and defines publish().
set -euo pipefail
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)

if ! command -v wine >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y wine wine64
fi

export WINEDEBUG=-all WINEARCH=win64
# .NET's double-mapped (W^X) code memory crashed the runtime now and then under Wine.
export DOTNET_EnableWriteXorExecute=0
export WINEPREFIX=${WINEPREFIX:-$root/.wine}
if [ ! -f "$WINEPREFIX/system.reg" ]; then
  wineboot -i 2>/dev/null
  wine winecfg -v win10
  wineserver -w
  # Wine links Desktop, Documents, Downloads ... to the Linux home; on Windows they are folders of
  # their own.
  for link in "$WINEPREFIX"/drive_c/users/*/*; do
    if [ -L "$link" ]; then rm "$link" && mkdir "$link"; fi
  done
fi

# Debian's Wine on Arm runs only arm64 Windows programs.
case $(uname -m) in aarch64|arm64) rid=win-arm64 ;; *) rid=win-x64 ;; esac

# publish <project folder or .csproj>: publishes self-contained for Windows, prints the .exe path.
publish() {
  local project=$1
  [ -d "$project" ] && project=$(ls "$project"/*.csproj)
  local name out
  name=$(basename "$project" .csproj)
  out="$root/.publish/$name"
  dotnet publish "$project" -c Release -r "$rid" --self-contained -o "$out" --nologo -v q >&2
  echo "$out/$name.exe"
}
