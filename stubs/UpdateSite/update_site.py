#!/usr/bin/env python3
# Stand-in for the Bralador update server (the real one can't be had). It makes a sample update
# site in a folder and serves it over HTTP on 127.0.0.1 only:
#   Bralador.exe      a tiny stand-in program (compiled with Mono's mcs) carrying --version as
#                     its file version
#   ReleaseNotes.txt  a second file of the update
#   AutoUpdate.zip    the built updater, zipped, for the manifest's AutoUpdate entry
#   manifest.xml      the update information, as UpdateManifest.Parse reads it, with each file's
#                     real size and SHA-256
# With --keep, the files already in the folder are kept and only the manifest is written anew,
# so a site can be made from any folder of files.
#
#   python3 stubs/UpdateSite/update_site.py [--dir DIR] [--port 8642] [--version 3.6.0.12]
#       [--release-date 2026-12-01] [--updater-version 1] [--delete NAME]... [--keep] [--no-serve]
import argparse
import functools
import hashlib
import http.server
import os
import re
import subprocess
import tempfile
import zipfile
from xml.sax.saxutils import quoteattr

ROOT = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
UPDATER = os.path.join(ROOT, "AutoUpdate", "bin", "Release", "net48", "AutoUpdate.exe")
SKIP = ("manifest.xml", "AutoUpdate.zip")


def pack(version):
    # The same packing as ReleaseVersion.Parse: a.b.c gives 10000a + 1000b + c, a.b.c.d gives
    # 10000a + 1000b + 100c + d.
    parts = [int(p) for p in version.split(".")]
    if len(parts) == 4:
        return 10000 * parts[0] + 1000 * parts[1] + 100 * parts[2] + parts[3]
    return 10000 * parts[0] + 1000 * parts[1] + (parts[2] if len(parts) > 2 else 0)


def size_and_hash(path):
    with open(path, "rb") as f:
        data = f.read()
    return len(data), hashlib.sha256(data).hexdigest()


def make_bralador(folder, version):
    source = (
        "[assembly: System.Reflection.AssemblyFileVersion(\"%s\")]\n"
        "[assembly: System.Reflection.AssemblyVersion(\"%s\")]\n"
        "class BraladorStandIn\n{\n"
        "    static void Main()\n    {\n"
        "        System.Windows.Forms.Application.Run(new System.Windows.Forms.Form()\n"
        "            { Text = \"Bralador (stand-in) %s\" });\n"
        "    }\n}\n" % (version, version, version))
    with tempfile.TemporaryDirectory() as temp:
        cs = os.path.join(temp, "Bralador.cs")
        with open(cs, "w") as f:
            f.write(source)
        subprocess.check_call(["mcs", "-nologo", "-target:winexe", "-r:System.Windows.Forms.dll",
                               "-out:" + os.path.join(folder, "Bralador.exe"), cs])


def make_files(folder, version, date):
    make_bralador(folder, version)
    with open(os.path.join(folder, "ReleaseNotes.txt"), "w") as f:
        f.write("Bralador %s, released %s (stand-in update site).\n" % (version, date))
    if not os.path.exists(UPDATER):
        raise SystemExit("Build the updater first (bash build.sh): " + UPDATER + " is missing")
    with zipfile.ZipFile(os.path.join(folder, "AutoUpdate.zip"), "w", zipfile.ZIP_DEFLATED) as z:
        z.write(UPDATER, "AutoUpdate.exe")


def write_manifest(folder, version, date, updater_version, deletions):
    lines = ['<?xml version="1.0" encoding="utf-8"?>', "<Updates>",
             '  <Update Version="%d" ReleaseDate=%s>' % (pack(version), quoteattr(date))]
    for name in sorted(os.listdir(folder)):
        path = os.path.join(folder, name)
        if name in SKIP or not os.path.isfile(path):
            continue
        size, sha = size_and_hash(path)
        lines.append('    <File Path=%s Size="%d" Sha256="%s"/>' % (quoteattr(name), size, sha))
    for name in deletions:
        lines.append('    <File Action="DeleteIfExists" LocalPath=%s/>' % quoteattr(name))
    lines.append("  </Update>")
    zip_path = os.path.join(folder, "AutoUpdate.zip")
    if os.path.exists(zip_path):
        # Size and hash describe the unpacked AutoUpdate.exe.
        with zipfile.ZipFile(zip_path) as z:
            data = z.read("AutoUpdate.exe")
        lines.append('  <AutoUpdate Version="%d" Path="AutoUpdate.exe" ArchivedPath="AutoUpdate.zip" '
                     'Size="%d" Sha256="%s"/>' % (updater_version, len(data), hashlib.sha256(data).hexdigest()))
    lines.append("</Updates>")
    with open(os.path.join(folder, "manifest.xml"), "w") as f:
        f.write("\n".join(lines) + "\n")


def main():
    parser = argparse.ArgumentParser(description="Stand-in Bralador update site on 127.0.0.1")
    parser.add_argument("--dir", default=os.path.join(tempfile.gettempdir(), "bralador-update-site"))
    parser.add_argument("--port", type=int, default=8642)
    parser.add_argument("--version", default="3.6.0.12")
    parser.add_argument("--release-date", default="2026-12-01")
    parser.add_argument("--updater-version", type=int, default=1)
    parser.add_argument("--delete", action="append", default=[])
    parser.add_argument("--keep", action="store_true")
    parser.add_argument("--no-serve", action="store_true")
    args = parser.parse_args()

    if not re.match(r"^\d+\.\d+(\.\d+){0,2}$", args.version):
        raise SystemExit("--version must look like 3.6.0.12")
    os.makedirs(args.dir, exist_ok=True)
    if not args.keep:
        make_files(args.dir, args.version, args.release_date)
    write_manifest(args.dir, args.version, args.release_date, args.updater_version, args.delete)
    print("Update site in " + args.dir)
    if args.no_serve:
        return
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.dir)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    print("Serving http://127.0.0.1:%d/ (Ctrl+C stops)" % args.port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
