#!/bin/bash
# Starts the kiosk program here, with the stand-ins for what this machine lacks (see README):
# prepares the run folder (the program, its data files, the reader-reset program in
# PCSC_ABCM6_RfOff_Resetter/, the OCR helper, card_reader_conf.ini with the serial port), lays the
# serial cable (a socat pseudo-terminal pair, /dev/ttyUSB90 for the program and /dev/ttyUSB91 for
# the tablet), starts the tablet stand-in on its end, then runs the program under Mono, in a
# virtual display when there is none. The tablet stand-in takes commands written to tablet.in and
# prints to tablet.log, both in the run folder.
# RUN_DIR sets the run folder (default: run/ at the project's root); NO_TABLET=1 leaves the tablet
# stand-in off.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
run="${RUN_DIR:-$root/run}"
program="$root/001_FaceCooperation/src/FaceCooperation/bin/Debug/net48"
resetter="$root/002_PCSCABCM6RfOffResetter/src/bin/Debug/net48"
tablet="$root/stubs/TabletStandIn/bin/Debug/net48"
pc_port=/dev/ttyUSB90
tablet_port=/dev/ttyUSB91

if [ ! -f "$program/FaceCooperation.exe" ] || [ ! -f "$resetter/PCSC_ABCM6_RfOff_Resetter.exe" ] || [ ! -f "$tablet/TabletStandIn.exe" ]; then
	dotnet build "$root/FaceCooperation.sln"
fi
mkdir -p "$run/PCSC_ABCM6_RfOff_Resetter" "$run/TabletStandIn"
cp -a "$program/." "$run/"
cp -a "$resetter/." "$run/PCSC_ABCM6_RfOff_Resetter/"
cp -a "$tablet/." "$run/TabletStandIn/"
chmod +x "$run/PCSC_ABCM6_RfOff_Resetter/PCSC_ABCM6_RfOff_Resetter.exe"

cd "$run"
ini=card_reader_conf.ini
if [ ! -f "$ini" ]; then
	printf '[CARD READER 01]\r\nserial_port=%s\r\n' "$pc_port" > "$ini"
elif grep -qi '^serial_port=' "$ini"; then
	sed -i "s|^serial_port=.*|serial_port=$pc_port\r|I" "$ini"
else
	sed -i "s|^\[CARD READER 01\].*|&\nserial_port=$pc_port\r|I" "$ini"
fi

children=()
cleanup() {
	for pid in "${children[@]}"; do kill "$pid" 2>/dev/null || true; done
	exec 3>&- || true
}
trap cleanup EXIT

socat pty,raw,echo=0,link=$pc_port pty,raw,echo=0,link=$tablet_port &
children+=($!)
for i in $(seq 50); do [ -e $pc_port ] && [ -e $tablet_port ] && break; sleep 0.1; done

# The reader stand-in has a card while this file exists; the tablet stand-in's "card in/out" sets it.
export WINSCARD_STUB_CARD="$run/card-present"
rm -f "$WINSCARD_STUB_CARD"

# The cable's shim lets Mono's serial port open a pseudo-terminal at the program's 6000000 baud.
export LD_PRELOAD="$run/libptyshim.so"
if [ "${NO_TABLET:-0}" != 1 ]; then
	rm -f tablet.in
	mkfifo tablet.in
	exec 3<>tablet.in
	mono TabletStandIn/TabletStandIn.exe $tablet_port < tablet.in > tablet.log 2>&1 &
	children+=($!)
fi

# Backslash paths in the program's file names; Mono starts a program found on PATH, never in
# the working folder the caller gives.
export MONO_IOMAP=all
export PATH="$run/PCSC_ABCM6_RfOff_Resetter:$run/matsumura-shiharaikikin-ocr:$PATH"
echo "run folder: $run; the program's log: $run/logs/$(date +%Y-%m-%d).txt"
echo "tablet stand-in: commands to $run/tablet.in, output in $run/tablet.log"
if [ -n "$DISPLAY" ]; then
	mono FaceCooperation.exe
else
	xvfb-run -a -s "-screen 0 1280x800x24" mono FaceCooperation.exe
fi
