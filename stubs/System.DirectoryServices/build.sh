#!/usr/bin/env bash
# Builds System.DirectoryServices.dll for programs run under Mono here: Mono's own assembly with AdDirectoryMapping.cs
# compiled in (serverless ADsPaths reach the AD stand-in, binary attributes come back as byte[], DirectoryEntry.Guid
# and NativeGuid work). Mono loads it from the program's folder ahead of its own copy.
# Usage: build.sh <output folder>   (needs mono-complete: mcs, monodis, ilasm; python3)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/bin}
mono_sds=/usr/lib/mono/4.5/System.DirectoryServices.dll
mkdir -p "$out"
target="$out/System.DirectoryServices.dll"
if [ -f "$target" ] && [ "$target" -nt "$here/AdDirectoryMapping.cs" ] && [ "$target" -nt "$here/patch.py" ] && [ "$target" -nt "$mono_sds" ]; then
  exit 0
fi
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mcs -nologo -target:library -r:/usr/lib/mono/4.5/Novell.Directory.Ldap.dll -r:"$mono_sds" "$here/AdDirectoryMapping.cs" -out:"$work/AdDirectoryMapping.dll"
monodis "$work/AdDirectoryMapping.dll" --output="$work/AdDirectoryMapping.il"
monodis "$mono_sds" --output="$work/System.DirectoryServices.il"
python3 "$here/patch.py" "$work/System.DirectoryServices.il" "$work/AdDirectoryMapping.il" "$work/patched.il"
ilasm -quiet -dll "$work/patched.il" -output:"$work/System.DirectoryServices.dll" >/dev/null
cp "$work/System.DirectoryServices.dll" "$target"
