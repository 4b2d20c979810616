#!/usr/bin/env bash
# Buduje wszystko i uruchamia testy: dwa procesy runnera xunit (bez licencji / z licencja uruchomiona).
# Ostatnia linia: "N passed, M failed".
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build PstSearch.sln -nologo -v q -c Debug || { echo "0 passed, 1 failed"; exit 1; }
runner=tests/bin/runner/xunit.console.exe
dll=tests/bin/PstSearch.Tests.dll
passed=0; failed=0
for filter in '-notrait Licence=Started' '-trait Licence=Started'; do
  # Raz jeszcze, gdy swiezy Xvfb nie przyjal polaczenia (zdarza sie rzadko).
  for try in 1 2; do
    data=$(mktemp -d)
    out=$(XDG_DATA_HOME="$data" OUTLOOK_STANDIN_PROFILE="$data/profile.json" xvfb-run -a mono "$runner" "$dll" $filter -parallel none -noshadow 2>&1)
    rc=$?
    rm -rf "$data"
    echo "$out" | grep -q "Could not open display" || break
  done
  echo "$out"
  line=$(echo "$out" | grep -E '=== TEST EXECUTION SUMMARY ===' -A3 | grep -E 'Total: ' | tail -1)
  t=$(echo "$line" | sed -nE 's/.*Total: ([0-9]+).*/\1/p'); e=$(echo "$line" | sed -nE 's/.*Errors: ([0-9]+).*/\1/p')
  f=$(echo "$line" | sed -nE 's/.*Failed: ([0-9]+).*/\1/p'); s=$(echo "$line" | sed -nE 's/.*Skipped: ([0-9]+).*/\1/p')
  if [ -z "$t" ]; then failed=$((failed + 1)); continue; fi
  passed=$((passed + t - ${f:-0} - ${s:-0})); failed=$((failed + ${f:-0} + ${e:-0}))
  [ "$rc" -ne 0 ] && [ "${f:-0}" -eq 0 ] && [ "${e:-0}" -eq 0 ] && failed=$((failed + 1))
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
