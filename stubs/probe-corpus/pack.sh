#!/usr/bin/env bash
# Olcum fikstur paketini (probe-fixtures/) uretir: yapimcinin kod tabani yerine gecen bu klasorun client/ agacini ve
# 005'in senaryolarini (Scenarios/, trap-catalog.json) gecici bir git deposuna koyar, probe-suite'in kendi
# "fixtures-pack" komutuyla paketi servisin derleme ciktisinin yanina (ProbeFixturePackage.DefaultDir) yazar.
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
repo="$(mktemp -d)"
trap 'rm -rf "$repo"' EXIT
mkdir -p "$repo/client/conductor/probe-suite"
cp -r "$root/stubs/probe-corpus/client" "$repo/"
cp -r "$root/005_PriroTecProbeSuite/src/client/conductor/probe-suite/"{Scenarios,trap-catalog.json} "$repo/client/conductor/probe-suite/"
git -C "$repo" init -q
git -C "$repo" add -A
git -C "$repo" -c user.name=probe-corpus -c user.email=probe-corpus@localhost commit -qm "probe corpus"
dotnet run --project "$root/005_PriroTecProbeSuite" -- fixtures-pack --repo-root "$repo" \
  --out "$root/004_conductor/bin/Debug/net10.0/probe-fixtures"
