#!/usr/bin/env python3
# Makes the stand-in xPilot Mobile payload (the real one is the maker's product and is never fetched):
# builds the two tiny stand-in assemblies with mcs, zips them with blank placeholders, splits the zip into
# two parts in stubs/downloads/ and writes the manifest src/installer/payload.txt. Run from the project's root.
import hashlib, os, subprocess, tempfile, zipfile

sha = lambda data: hashlib.sha256(data).hexdigest()
work = tempfile.mkdtemp()
subprocess.run(["mcs", "-target:library", "-out:" + work + "/XpilotMobileCompanion.dll",
                "stubs/payload/XpilotMobileCompanion.cs"], check=True)
subprocess.run(["mcs", "-out:" + work + "/XpilotMobileBridge.exe", "stubs/payload/XpilotMobileBridge.cs"], check=True)
zip_path = work + "/payload.zip"
with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as archive:
    archive.write(work + "/XpilotMobileCompanion.dll", "XpilotMobileCompanion.dll")
    archive.write(work + "/XpilotMobileBridge.exe", "Bridge/XpilotMobileBridge.exe")
    for blank in ("Bridge/XpilotMobileBridge.runtimeconfig.json", "Bridge/XpilotMobileBridge.dll",
                  "RuntimeCheck.cs", "Installation.cs"):
        archive.writestr(blank, "")
data = open(zip_path, "rb").read()
rows = [sha(data)]
os.makedirs("stubs/downloads", exist_ok=True)
for old in os.listdir("stubs/downloads"):
    os.remove("stubs/downloads/" + old)
half = len(data) // 2
for number, part in enumerate((data[:half], data[half:]), 1):
    name = "xpilot-mobile-%s-part%d.bin" % (rows[0], number)
    open("stubs/downloads/" + name, "wb").write(part)
    rows.append("%s|%s|%d" % (name, sha(part), len(part)))
open("src/installer/payload.txt", "w").write("\n".join(rows) + "\n")
