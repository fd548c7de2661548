#!/bin/bash
# Starts the kiosk program here, with the stand-ins for what this machine lacks (see README):
# prepares the run folder (the program, its data files, the reader-reset program in
# PCSC_ABCM6_RfOff_Resetter/), then runs it under Mono, in a virtual display when there is none.
# RUN_DIR sets the run folder (default: run/ at the project's root).
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
run="${RUN_DIR:-$root/run}"
program="$root/001_FaceCooperation/src/FaceCooperation/bin/Debug/net48"
resetter="$root/002_PCSCABCM6RfOffResetter/src/bin/Debug/net48"

if [ ! -f "$program/FaceCooperation.exe" ] || [ ! -f "$resetter/PCSC_ABCM6_RfOff_Resetter.exe" ]; then
	dotnet build "$root/FaceCooperation.sln"
fi
mkdir -p "$run/PCSC_ABCM6_RfOff_Resetter"
cp -a "$program/." "$run/"
cp -a "$resetter/." "$run/PCSC_ABCM6_RfOff_Resetter/"
chmod +x "$run/PCSC_ABCM6_RfOff_Resetter/PCSC_ABCM6_RfOff_Resetter.exe"

cd "$run"
# Backslash paths in the program's file names; Mono starts a program found on PATH, never in
# the working folder the caller gives.
export MONO_IOMAP=all
export PATH="$run/PCSC_ABCM6_RfOff_Resetter:$PATH"
echo "run folder: $run; the program's log: $run/logs/$(date +%Y-%m-%d).txt"
if [ -n "$DISPLAY" ]; then
	mono FaceCooperation.exe
else
	xvfb-run -a -s "-screen 0 1280x800x24" mono FaceCooperation.exe
fi
