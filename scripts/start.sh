#!/usr/bin/env bash
# Starts ElneRia here with what it needs from stubs/: pcscd, a CardOS 5.0 virtual card in the
# first vpcd reader and a 5.3 card in the second (their CRL, OCSP and time-stamp services on
# 127.0.0.1:35970 and :35971), Xvfb where there is no display, then the program itself.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/services.sh
prepare
start_card 0 5.0 --service-port 35970
start_card 1 5.3 --service-port 35971
wait_for_cards
mono ElneRia/bin/Debug/net48/ElneRia.exe
