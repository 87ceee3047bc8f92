#!/usr/bin/env bash
# Wine harness (stand-in for the Windows host): publishes a project for Windows and runs it under
# Wine with the given arguments, passing its exit code back.
# Usage: bash stubs/wine/run.sh <project folder or .csproj> [arguments...]
. "$(dirname "$0")/env.sh"
exe=$(publish "$1")
shift
wine "$exe" "$@"
