#!/usr/bin/env bash
# Builds and runs PeldaTec under Mono with the Win32 stand-in (stubs/win32, see README).
#   ./run.sh test    builds the stand-in, the program and the tests, then runs the tests
#   ./run.sh start   builds the stand-in and the program, then starts it
set -euo pipefail
cd "$(dirname "$0")"
standin="$PWD/stubs/win32/bin"
export LD_LIBRARY_PATH="$standin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

build() {
  mkdir -p "$standin"
  gcc -shared -fPIC -O2 -Wall -Wl,-soname,libuser32.so -o "$standin/libuser32.so" \
    stubs/win32/win32_standin.c -lX11 -lpthread
  dotnet build "$1" -nologo -v quiet
}

case "${1:-}" in
  test)
    build tests/PeldaTec.Tests
    export WIN32_STANDIN_INPUT="${WIN32_STANDIN_INPUT:-$(mktemp -u /tmp/peldatec-tests-input.XXXXXX)}"
    # The registry (under HOME) and the data folders (XDG_DATA_HOME, set by each test) are
    # temporary, never the user's.
    HOME="$(mktemp -d)" LD_PRELOAD="$standin/libuser32.so" xvfb-run -a dotnet test tests/PeldaTec.Tests --no-build
    ;;
  start)
    build src
    export WIN32_STANDIN_INPUT="${WIN32_STANDIN_INPUT:-/tmp/peldatec-input}"
    if [ -z "${DISPLAY:-}" ]; then
      # No display: a virtual one with a system tray for the tray icon.
      number=90
      while [ -e "/tmp/.X11-unix/X$number" ]; do number=$((number + 1)); done
      export DISPLAY=":$number"
      Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
      xvfb_pid=$!
      trap 'kill ${tray_pid:-} $xvfb_pid 2>/dev/null || true' EXIT
      sleep 1
      trayer --edge top --align left --widthtype pixel --width 100 --height 24 >/dev/null 2>&1 &
      tray_pid=$!
      echo "PeldaTec: display $DISPLAY, stand-in input $WIN32_STANDIN_INPUT" >&2
    fi
    LD_PRELOAD="$standin/libuser32.so" mono src/bin/Debug/net48/PeldaTec.exe
    ;;
  *)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
