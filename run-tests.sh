#!/usr/bin/env bash
# Builds SeltaDex.sln and runs every test under Mono. Needs the .NET SDK and Debian's mono-complete.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SeltaDex.sln -nologo -v q
# FillSheet writes under %Appdata%, the add-in's JSON files live under the user's ApplicationData:
# both go into a folder of this run's own.
run=$(mktemp -d)
export Appdata="$run/Appdata" XDG_CONFIG_HOME="$run/config" XDG_DATA_HOME="$run/data" MONO_IOMAP=all
mkdir -p "$Appdata" "$XDG_CONFIG_HOME" "$XDG_DATA_HOME"
# -noappdomain: unloading a test AppDomain under Mono can deadlock at exit (its timer thread is aborted).
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
  tests/SeltaDex.Tests/bin/Debug/net48/SeltaDex.Tests.dll -noshadow -noappdomain -xml "$run/results.xml"
python3 - "$run/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors'))} failed, {a.get('skipped')} skipped")
PY
