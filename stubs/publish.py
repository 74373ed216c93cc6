#!/usr/bin/env python3
"""Stand-in for the DraleRel update server (https://packages.example), which is not part of this project.

Publishes FOLDER as release VERSION: OUT/CHANNEL/ gets DraleRel-VERSION.zip and release.txt
(version, package, sha256, size); with --postgresql, that folder too, as postgresql-V.zip and
postgresql.txt (version, path, sha256, size). Serve OUT with
python3 -m http.server PORT --bind 127.0.0.1 --directory OUT, then start the setup with --source http://127.0.0.1:PORT
"""
import argparse, hashlib, os, zipfile


def publish(folder, directory, name, lines, text):
    archive = os.path.join(directory, name)
    with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as zip:
        for root, _, files in os.walk(folder):
            for file in files:
                path = os.path.join(root, file)
                zip.write(path, os.path.relpath(path, folder).replace(os.sep, "/"))
    with open(archive, "rb") as stream:
        data = stream.read()
    lines += ["sha256=" + hashlib.sha256(data).hexdigest(), "size=" + str(len(data))]
    with open(os.path.join(directory, text), "w", encoding="utf-8", newline="\n") as stream:
        stream.write("\n".join(lines) + "\n")


parser = argparse.ArgumentParser(description="Publishes a DraleRel release for the setup program.")
parser.add_argument("folder")
parser.add_argument("version")
parser.add_argument("out")
parser.add_argument("--channel", default="stable")
parser.add_argument("--postgresql", metavar="FOLDER")
parser.add_argument("--postgresql-version", default="16")
args = parser.parse_args()

directory = os.path.join(args.out, args.channel)
os.makedirs(directory, exist_ok=True)
package = "DraleRel-" + args.version + ".zip"
publish(args.folder, directory, package, ["version=" + args.version, "package=" + package], "release.txt")
if args.postgresql:
    component = "postgresql-" + args.postgresql_version + ".zip"
    publish(args.postgresql, directory, component, ["version=" + args.postgresql_version, "path=" + component], "postgresql.txt")
print("published " + args.version + " in " + directory)
