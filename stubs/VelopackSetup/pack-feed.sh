#!/usr/bin/env bash
# Stand-in for Velopack's packer (vpk pack), whose Windows package would carry a native Update.exe
# that does not run here. Makes a stable feed from a launcher build:
#   pack-feed.sh ID VERSION APPDIR FEEDDIR
# FEEDDIR gets ID-VERSION-stable-full.nupkg (the manifest ID.nuspec, APPDIR's files under lib/app/
# and this stand-in as lib/app/Squirrel.exe, which Velopack installs as Update.exe) and
# releases.stable.json listing it with its size and upper-case SHA1 and SHA256.
set -e
id=$1 version=$2 app=$(realpath "$3") feed=$(realpath -m "$4")
setup="$(dirname "$(realpath "$0")")/bin/Debug/VelopackSetup.exe"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/lib/app" "$feed"
cp -r "$app/." "$work/lib/app/"
cp "$setup" "$work/lib/app/Squirrel.exe"
cat > "$work/$id.nuspec" <<NUSPEC
<?xml version="1.0" encoding="utf-8"?>
<package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd">
<metadata><id>$id</id><title>$id</title><description>$id</description><authors>$id</authors><version>$version</version><channel>stable</channel><mainExe>ValraVan.exe</mainExe></metadata>
</package>
NUSPEC
name="$id-$version-stable-full.nupkg"
rm -f "$feed/$name"
(cd "$work" && zip -qrX "$feed/$name" .)
hash() { "$1" "$feed/$name" | cut -d' ' -f1 | tr a-f A-F; }
printf '{"Assets":[{"PackageId":"%s","Version":"%s","Type":"Full","FileName":"%s","SHA1":"%s","SHA256":"%s","Size":%s}]}\n' \
  "$id" "$version" "$name" "$(hash sha1sum)" "$(hash sha256sum)" "$(stat -c %s "$feed/$name")" > "$feed/releases.stable.json"
