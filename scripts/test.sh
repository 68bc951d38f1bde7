#!/usr/bin/env bash
# The one test command: installs what is missing, builds, starts pcscd with a CardOS 5.0 virtual
# card in the first vpcd reader and a 5.3 card in the second (and Xvfb where there is no
# display), runs all tests, stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/services.sh
prepare
start_card 0 5.0
start_card 1 5.3
wait_for_cards
set +e
dotnet test ElneRia.slnx --no-build 2>&1 | tee "$RUN/test.log"
status=${PIPESTATUS[0]}
set -e
if grep -q "Test Run Aborted" "$RUN/test.log"; then status=1; fi
# The runner's summary as a plain closing line.
grep -E "^(Passed|Failed)!" "$RUN/test.log" | sed -E 's/.*Failed: *([0-9]+), Passed: *([0-9]+).*/\2 passed, \1 failed/' | awk '{p+=$1; f+=$3} END {print p " passed, " f " failed"}'
exit $status
