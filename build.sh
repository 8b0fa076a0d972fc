#!/usr/bin/env bash
# Builds the native stand-ins, installs the FLI SDK stand-in as /ASCOM/libfli.dll, builds the driver
# with its example client and runs the tests under Mono on a virtual display, with two simulated wheels
# and a profile of their own. --no-test: build only.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build /ASCOM
gcc -shared -fPIC -O2 -Wall -o build/libfli.so stubs/libfli/libfli.c
gcc -shared -fPIC -O2 -Wall -o build/kernel32.so stubs/kernel32/kernel32.c -ldl
cp build/libfli.so /ASCOM/libfli.dll
dotnet build example/Client.csproj -nologo -v q -clp:NoSummary
if [ "${1:-}" != --no-test ]; then
  rm -rf build/profile
  XDG_CONFIG_HOME="$PWD/build/profile" FLI_STUB_WHEELS=5,7 MONO_IOMAP=all LD_PRELOAD="$PWD/build/kernel32.so" \
    xvfb-run -a dotnet test tests/ASCOM.FLICFW.Tests
fi
