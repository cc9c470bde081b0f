#!/usr/bin/env bash
# Builds the whole solution and runs every test project; prints "N passed, N failed" last.
# Needs: the .NET SDK, mono (Debian: mono-devel) and xvfb (Debian: xvfb, xauth).
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all
out=$(mktemp -d)
dotnet build SelveNor.sln -nologo -v q -clp:ErrorsOnly || exit 1
# The server stand-in, for the tests that talk to the product's server.
if [ -f stubs/server/bin/SelveNor.ServerStandIn.dll ]; then
  port=$(python3 -c 'import socket;s=socket.socket();s.bind(("127.0.0.1",0));print(s.getsockname()[1])')
  dotnet stubs/server/bin/SelveNor.ServerStandIn.dll --port "$port" --data "$out/server" --user tester@example.com:secret >"$out/server.log" 2>&1 &
  server_pid=$!
  export SELVENOR_TEST_SERVER="http://127.0.0.1:$port/"
  for i in $(seq 50); do curl -s -o /dev/null "$SELVENOR_TEST_SERVER" && break; sleep 0.2; done
fi
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
status=0
for dll in tests/*/bin/Debug/*.Tests.dll; do
  name=$(basename "$dll" .dll)
  # A runner that outlives its tests (a window or host thread left open) is ended; the results are written by then.
  xvfb-run -a timeout -k 10 1500 mono "$runner" "$dll" -noshadow -parallel none -xml "$out/$name.xml" || [ -s "$out/$name.xml" ] || status=1
done
for proj in tests/*/*.Tests.csproj; do
  grep -q '<TargetFramework>net[0-9]*\.0' "$proj" || continue
  dotnet test "$proj" -nologo --logger "trx;LogFileName=$out/$(basename "$proj" .csproj).trx" || status=1
done
[ -n "${server_pid:-}" ] && kill "$server_pid" 2>/dev/null
python3 - "$out" <<'PY'
import glob, sys, re
p = f = 0
for x in glob.glob(sys.argv[1] + '/*.xml'):
    for a in re.findall(r'<assembly [^>]*>', open(x).read()):
        g = lambda k: int(re.search(k + r'="(\d+)"', a).group(1))
        p += g('passed'); f += g('failed') + g('errors')
for x in glob.glob(sys.argv[1] + '/*.trx'):
    c = re.search(r'<Counters [^>]*>', open(x).read()).group(0)
    g = lambda k: int(re.search(k + r'="(\d+)"', c).group(1))
    p += g('passed'); f += g('failed') + g('error')
print(f"{p} passed, {f} failed")
sys.exit(1 if f else 0)
PY
[ $? -eq 0 ] || status=1
exit $status
