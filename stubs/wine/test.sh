#!/usr/bin/env bash
# Wine harness (stand-in for the Windows host): builds the whole solution (off Windows the App is
# compiled as a check only) and runs the tests, published for Windows, under Wine.
. "$(dirname "$0")/env.sh"
dotnet build "$root/Vites.slnx" --nologo -v q
exe=$(publish "$root/tests/Vites.Tests")
status=0
wine "$exe" | tee "$root/.publish/tests.log" || status=$?
# Ends whatever a failed test left running in the prefix.
wineserver -k || true
# The runner's summary as one closing line: "N passed, N failed".
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$root/.publish/tests.log" |
  tail -n 1 | awk '{ printf "%d passed, %d failed, %d skipped\n", $1 - $2 - $3 - $4, $2 + $3, $4 }'
exit $status
