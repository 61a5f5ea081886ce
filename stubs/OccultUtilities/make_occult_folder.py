#!/usr/bin/env python3
"""A STAND-IN Occult folder for the add-in's "Generate Occult Predictions": the stand-in OccultUtilities.dll
(stubs/OccultUtilities, built by build.sh) with its small data files, plus filler files standing in for the large
data files of Occult that the add-in's checks require before a search (the planets' positions, the DAMIT shape
models, the asteroids' magnitudes), which the stand-in doesn't read: each is only of the size the check asks for.

    python3 stubs/OccultUtilities/make_occult_folder.py [--dir /tmp/occult-standin]
"""
import argparse, os, shutil

HERE = os.path.dirname(os.path.abspath(__file__))

def filler(path, size, header):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        data = header.encode()
        f.write(data + b" " * (size - len(data)))

def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--dir", default="/tmp/occult-standin")
    args = parser.parse_args()
    built = os.path.join(HERE, "bin", "Release", "net48", "OccultUtilities.dll")
    if not os.path.exists(built):
        raise SystemExit("build first (bash build.sh): " + built + " is missing")
    shutil.copytree(os.path.join(HERE, "data"), args.dir, dirs_exist_ok=True)
    shutil.copy(built, args.dir)
    resources = os.path.join(args.dir, "Resource Files")
    for first in (245, 246):
        filler(os.path.join(resources, "%d0000_XYZ.bin" % first), 1200000, "stand-in filler\n")
    filler(os.path.join(args.dir, "ShapeModels", "DamitModels.csv"), 300000, "stand-in filler\n")
    filler(os.path.join(resources, "HGsHG1G2_Magnitudes.csv"), 7500000, "stand-in filler\n")
    print(args.dir)

if __name__ == "__main__":
    main()
