#!/bin/sh
# Prepares an install root for the launcher (010) with the GameEntry stand-in as its one version:
# ROOT/versions/VERSION/ holds the stand-in's build, a .manifest.json that lists each file's size and
# SHA-256, and .complete; ROOT/current.json names VERSION.
# Usage: stubs/GameEntry/prepare-root.sh ROOT [VERSION]
set -eu
root=$1
version=${2:-0.1.0}
folder="$root/versions/$version"
rm -rf "$folder"
mkdir -p "$folder"
dotnet build "$(dirname "$0")/GameEntry.csproj" -o "$folder" -v quiet -nologo >/dev/null
cd "$folder"
total=0
files=""
for file in $(find . -type f ! -name '.*' | sed 's|^\./||' | sort); do
    size=$(stat -c %s "$file")
    hash=$(sha256sum "$file" | cut -d' ' -f1)
    total=$((total + size))
    files="$files${files:+,}{\"path\":\"$file\",\"size\":$size,\"sha256\":\"$hash\"}"
done
empty=$(printf '' | sha256sum | cut -d' ' -f1)
printf '{"format":1,"channel":"development","version":"%s","platform":"linux-%s","entry":"GameEntry","files":[%s],"unpackedSize":%s,"archive":{"url":"GameEntry-%s.zip","size":0,"sha256":"%s"}}' \
    "$version" "$(uname -m)" "$files" "$total" "$version" "$empty" > .manifest.json
printf '%s' "$version" > .complete
printf '{"version":"%s"}' "$version" > "$root/current.json"
echo "$root is ready with version $version."
