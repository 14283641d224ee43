#!/usr/bin/env bash
# ./run.sh test   builds and runs all tests, starting what they need first
# ./run.sh start  starts the program on http://127.0.0.1:5000 with what it needs
# ./run.sh services  only starts PostgreSQL, the SMTP sink and the AI stand-in
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .run
export SMTP_SINK_LOG="$PWD/.run/smtp.log"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_for() {
  for _ in $(seq 1 120); do listening "$1" && return 0; sleep 0.5; done
  echo "nothing answers on port $1" >&2; return 1
}

services() {
  if ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
    apt-get update -qq && apt-get install -y -qq python3-aiosmtpd >/dev/null
  fi
  if [ -f db/setup.sh ]; then bash db/setup.sh; fi
  if ! listening 2525; then
    nohup /usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525 >>"$SMTP_SINK_LOG" 2>&1 &
  fi
  if ! listening 5100; then
    dotnet build -v q -nologo stubs/AiStandIn -o .run/AiStandIn >/dev/null
    nohup dotnet .run/AiStandIn/AiStandIn.dll --urls http://127.0.0.1:5100 >.run/ai-standin.log 2>&1 &
  fi
  wait_for 2525
  wait_for 5100
}

case "${1:-}" in
  test) services; dotnet test tests/SubdomainPlatform.Tests --nologo -v q ;;
  start) services; cd src && exec dotnet run --urls http://127.0.0.1:5000 ;;
  services) services ;;
  *) echo "usage: $0 test|start|services" >&2; exit 2 ;;
esac
