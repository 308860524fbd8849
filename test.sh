#!/usr/bin/env bash
# Builds the program, runs its own self-test (--self-test) under Xvfb with stubs/ as the working
# directory, prints test-sonucu.txt and ends with a line "N passed, M failed".
set -u
cd "$(dirname "$0")"
dotnet build -nologo -v q YanlisDefteri.csproj || exit 1
out=$(mktemp -d)
(cd stubs && xvfb-run -a -s "-screen 0 1600x1000x24" mono ../bin/YanlisDefteri.exe --self-test "$out")
code=$?
results=$(sed 's/^\xEF\xBB\xBF//' "$out/test-sonucu.txt" 2>/dev/null)
echo "$results"
passed=$(grep -c '^PASS:' <<<"$results")
failed=$(grep -c '^FAIL:' <<<"$results")
[ "$code" -ne 0 ] && [ "$failed" -eq 0 ] && failed=1
echo "$passed passed, $failed failed"
[ "$code" -eq 0 ] && [ "$failed" -eq 0 ]
