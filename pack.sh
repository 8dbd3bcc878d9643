#!/usr/bin/env bash
# Packs the built plugins into dist/RastrNet_NanoCAD.zip and dist/RastrNet_AutoCAD.zip in the layout
# the installer reads (RastrNetInstall/src/RastrNetInstall/InstallService.cs): <tfm>/RastrNet_*.dll with its dependencies,
# `_assets/` for nanoCAD, `rastr_net.cuix` for AutoCAD (an empty placeholder: the real menu file is not in the sources).
set -euo pipefail
cd "$(dirname "$0")"
config="${CONFIG:-Debug}"
mkdir -p dist
python3 - "$config" <<'PY'
import os, sys, zipfile
config = sys.argv[1]
def pack(project, dll, extras):
    src = os.path.join(project, "bin", config, "net48")
    if not os.path.isfile(os.path.join(src, dll)):
        sys.exit("pack.sh: " + os.path.join(src, dll) + " not built")
    out = os.path.join("dist", dll[:-4] + ".zip")
    with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
        for f in sorted(os.listdir(src)):
            if f.endswith(".dll") or f.endswith(".config"):
                z.write(os.path.join(src, f), "net48/" + f)
        for name in extras:
            z.writestr(name, b"")
    print("packed " + out)
pack("RastrNet_NanoCAD", "RastrNet_NanoCAD.dll", ["_assets/"])
pack("RastrNet_AutoCAD", "RastrNet_AutoCAD.dll", ["net48/rastr_net.cuix"])
PY
