#!/usr/bin/env bash
# Builds the program and the tests, then runs them under Mono with a screen from Xvfb, inside the
# stand-in test network (stubs/rede-teste.sh), with stubs/bin on PATH. The iphlpapi stand-in must
# be installed as a system library first (README).
# Ends with the line "N passed, N failed" and a non-zero exit on any failure.
set -u
cd "$(dirname "$0")/.."
raiz=$PWD
dotnet build -c Release tests/NortetorInspect.Tests/NortetorInspect.Tests.csproj -v q -nologo || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
estado=$(mktemp -d)
runner=$(readlink -f "$runner")
log="$estado/saida.txt"
PATH="$raiz/stubs/bin:$PATH" SC_ARQUIVO="$estado/sc.json" SCHTASKS_ARQUIVO="$estado/schtasks.json" \
  bash stubs/rede-teste.sh xvfb-run -a -s "-screen 0 1024x768x24" \
  bash -c 'cd "$0" && exec "$@"' "$estado" mono "$runner" "$raiz/tests/NortetorInspect.Tests/bin/NortetorInspect.Tests.dll" -noshadow -parallel none "$@" 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
resumo=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" "$log" | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$resumo"); erros=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$resumo")
falhas=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$resumo"); pulados=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$resumo")
[ -n "$resumo" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - falhas - pulados)) passed, $((falhas + erros)) failed, $pulados skipped"
[ "$rc" -eq 0 ] && [ "$falhas" -eq 0 ] && [ "$erros" -eq 0 ]
