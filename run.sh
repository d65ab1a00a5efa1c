#!/usr/bin/env bash
# bash run.sh test   installs what is missing, builds, starts the service stand-in and runs the tests under Xvfb
# bash run.sh start  the same set-up, then starts the program (on Xvfb with openbox where there is no display)
set -euo pipefail
cd "$(dirname "$0")"
export STUB_HOME=${STUB_HOME:-/var/lib/ralnenex-stub}
screen="-screen 0 1600x1000x24"

setup() {
  local need="" p
  for p in mono-devel xvfb xauth openbox fonts-wqy-microhei ca-certificates-mono openssl python3 curl; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
  done
  if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
  fi
  # The windows ask for Microsoft YaHei UI; WenQuanYi Micro Hei stands for it.
  local alias=/etc/fonts/conf.d/60-ralnenex-yahei.conf
  if [ ! -f $alias ]; then
    printf '%s\n' '<?xml version="1.0"?>' '<!DOCTYPE fontconfig SYSTEM "fonts.dtd">' '<fontconfig>' \
      '  <alias binding="same"><family>Microsoft YaHei UI</family><prefer><family>WenQuanYi Micro Hei</family></prefer></alias>' \
      '</fontconfig>' > $alias
    fc-cache -f >/dev/null
  fi
  bash stubs/setup.sh
  dotnet build tests/RalneNex.Tests/RalneNex.Tests.csproj -c Release -v q -nologo
}

stand_in() {
  curl -s -o /dev/null https://portal.example/speedtest -r 0-0 && return 0
  nohup python3 stubs/portal.py > "$STUB_HOME/portal.log" 2>&1 &
  for _ in $(seq 50); do curl -s -o /dev/null https://portal.example/speedtest -r 0-0 && return 0; sleep 0.2; done
  echo "the service stand-in did not start: $STUB_HOME/portal.log" >&2; return 1
}

# Runs a command on a new Xvfb display with openbox, as on a desktop: the window manager makes a shown window the active form.
desktop() {
  xvfb-run -a -s "$screen" bash -c 'openbox >/dev/null 2>&1 & sleep 1; exec "$@"' desktop "$@"
}

case "${1:-test}" in
  test)
    setup; stand_in
    runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
    set +e
    desktop timeout 3600 mono "$runner" tests/RalneNex.Tests/bin/Release/net48/RalneNex.Tests.dll \
      -parallel none -noshadow -noappdomain "${@:2}" | tee "$STUB_HOME/tests.log"
    status=${PIPESTATUS[0]}
    set -e
    sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$STUB_HOME/tests.log" | tail -1 |
      { read -r total errors failed skipped; echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; }
    exit "$status" ;;
  start)
    setup; stand_in
    exe=bin/Release/net48/RalneNex.exe
    if [ -n "${DISPLAY:-}" ]; then exec mono $exe; else desktop mono $exe; fi ;;
  *) echo "usage: bash run.sh test|start" >&2; exit 2 ;;
esac
