#!/bin/bash
# Builds the native stand-ins into a program's output folder (the libraries, the serial cable's
# shim, the OCR helper) and points the program's Windows DLL names at them (Mono's <dllmap> in
# <program>.config). Called by stubs.targets after each build on a machine other than Windows:
# build-stubs.sh OUTPUT_FOLDER TARGET_PATH
set -e
here="$(cd "$(dirname "$0")" && pwd)"
out="$1"
config="$2.config"

for stub in winscard kernel32 ftd2xx; do
	gcc -shared -fPIC -O2 -o "$out/lib${stub}_stub.so" "$here/${stub}_stub.c"
done
gcc -shared -fPIC -O2 -o "$out/libptyshim.so" "$here/ptyshim.c" -ldl
mkdir -p "$out/matsumura-shiharaikikin-ocr"
gcc -O2 -o "$out/matsumura-shiharaikikin-ocr/shiharaikikin-ocr.exe" "$here/ocr_stub.c"

maps='  <dllmap dll="i:winscard.dll" target="libwinscard_stub.so"/>
  <dllmap dll="i:c:\windows\system32\winscard.dll" target="libwinscard_stub.so"/>
  <dllmap dll="i:kernel32.dll" target="libkernel32_stub.so"/>
  <dllmap dll="i:ftd2xx.dll" target="libftd2xx_stub.so"/>'

[ -f "$config" ] || printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n</configuration>\n' > "$config"
grep -v '<dllmap ' "$config" | grep -v '^</configuration>' > "$config.tmp"
printf '%s\n</configuration>\n' "$maps" >> "$config.tmp"
mv "$config.tmp" "$config"
