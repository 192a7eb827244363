#!/usr/bin/env bash
# Stand-in for the game's shikigami.exe, which can't be had here: writes 0x5B085 zero bytes, the 13
# bytes that VoicePatch expects at that offset (VoicePatch.Original), then a little zero padding.
# Usage: bash stubs/shikigami.sh [PATH]   (PATH defaults to shikigami.exe)
set -euo pipefail
out=${1:-shikigami.exe}
mkdir -p "$(dirname "$out")"
{
  head -c $((0x5B085)) /dev/zero
  printf '\x8B\x8C\x9D\x04\x87\x00\x00\x57\xE8\x7E\x66\x02\x00'
  head -c 16 /dev/zero
} > "$out"
