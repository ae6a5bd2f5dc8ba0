#!/usr/bin/env bash
# Builds the library with dotnet (net48) and runs it under 32-bit Mono: the native half of the
# code reads raw memory at 4-byte pointer offsets, so it only runs in a 32-bit process.
#   ./build.sh          install what is missing, then build
#   ./build.sh test     ... then run the tests with xunit.console under 32-bit mono
#   ./build.sh example [file]   ... then build and run the example program, saving to file
set -euo pipefail
cd "$(dirname "$0")"
MONO32=/opt/mono32

install_mono32() {
  [ -x $MONO32/usr/bin/mono-sgen ] && [ -f $MONO32/config ] && [ -d /usr/lib/mono/4.5 ] && return
  A=$(dpkg --print-architecture)
  case $A in arm64) B=armhf;; amd64) B=i386;; *) B=$A;; esac
  dpkg --add-architecture $B
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel libc6:$B libgcc-s1:$B zlib1g:$B libgssapi-krb5-2:$B
  T=$(mktemp -d)
  (cd $T && apt-get download mono-runtime-sgen:$B mono-runtime-common:$B)
  mkdir -p $MONO32
  for d in $T/mono-runtime-*_$B.deb; do dpkg -x $d $MONO32; done
  sed "s#\$mono_libdir#$MONO32/usr/lib#g" /etc/mono/config > $MONO32/config
  rm -rf $T
}

mono32() { MONO_CONFIG=$MONO32/config $MONO32/usr/bin/mono-sgen "$@"; }

install_mono32
case "${1:-}" in
  test)
    dotnet build -nologo -v q -c Release tests/D20RulesEngine.Tests.csproj
    XUNIT=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)
    mono32 $XUNIT/xunit.console.exe tests/bin/Release/net48/D20RulesEngine.Tests.dll -noshadow -parallel none
    ;;
  example)
    dotnet build -nologo -v q -c Release example/Example.csproj
    mono32 example/bin/Release/net48/Example.exe "${2:-character.xml}"
    ;;
  *)
    dotnet build -nologo -v q -c Release tests/D20RulesEngine.Tests.csproj
    ;;
esac
