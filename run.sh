#!/usr/bin/env bash
# Builds (no tests) and starts the example ASCOM client with the driver's environment, on $DISPLAY
# where one is set, else on a virtual display. Arguments: register, unregister, setup, or slots.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh --no-test
export MONO_IOMAP=all LD_PRELOAD="$PWD/build/kernel32.so"
if [ -n "${DISPLAY:-}" ]; then
  exec mono example/bin/Debug/net48/Client.exe "$@"
fi
exec xvfb-run -a mono example/bin/Debug/net48/Client.exe "$@"
