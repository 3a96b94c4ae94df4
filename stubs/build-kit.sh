#!/bin/sh
# Stand-in: builds the installer kit src/Resources/payload.zip from stubs/ (adb.exe stand-in, blank APKs signed by a
# stand-in certificate, a blank Magisk module), puts the kit's Home APK where the sample boxes have it installed,
# and prints the values that src/ pins. Deterministic: the same sources give the same payload.zip.
set -eu
cd "$(dirname "$0")/.."
dotnet build stubs/adb/adb.csproj -c Release -nologo -v q >/dev/null
python3 - <<'PY'
import base64, hashlib, io, json, os, shutil, struct, zipfile

# Stand-in signing certificate (no key: the blank APKs carry the certificate only).
CERT = base64.b64decode("""
MIIBuzCCAWGgAwIBAgIURjWmQQOveIzq1xBECCDllPuLHikwCgYIKoZIzj0EAwIw
MjEgMB4GA1UEAwwXU3RhbmQtaW4gTEFOQkVSQSBzaWduZXIxDjAMBgNVBAoMBXN0
dWJzMCAXDTI2MTIxMDEzMjkxMVoYDzIxMjYxMTE2MTMyOTExWjAyMSAwHgYDVQQD
DBdTdGFuZC1pbiBMQU5CRVJBIHNpZ25lcjEOMAwGA1UECgwFc3R1YnMwWTATBgcq
hkjOPQIBBggqhkjOPQMBBwNCAAR57PZDXQAeXVMmWvKNMIud8M2lpuDIRchtbBrQ
OrJXXfnu53jidrK/5Gt2GNAfL7vc4jOlnlK9nceHWPuuJwpdo1MwUTAdBgNVHQ4E
FgQUrjPsG2y4eAk0n6TFpxWc3/HZ9ikwHwYDVR0jBBgwFoAUrjPsG2y4eAk0n6TF
pxWc3/HZ9ikwDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNIADBFAiAUmc+m
4a4b7nY6+Mz8hxoPpMzLzuML2WvTiUz+L2drywIhAN0QEDQD07EPp5MDPEVBBeDB
mRyiXIVGK4g7pDh/uUgq""")
SIGNER = hashlib.sha256(CERT).hexdigest().upper()

def sha(data): return hashlib.sha256(data).hexdigest().upper()

def zipped(entries):
    out = io.BytesIO()
    with zipfile.ZipFile(out, "w") as z:
        for name, data in entries:
            info = zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0))
            info.compress_type, info.create_system, info.external_attr = zipfile.ZIP_DEFLATED, 3, 0o644 << 16
            z.writestr(info, data)
    return out.getvalue()

def lp(b): return struct.pack("<I", len(b)) + b

def apk(manifest, entries=()):
    """A blank APK: package.txt for the stand-in's install, and an APK Signature Scheme v2 block before the central directory."""
    data = zipped([("package.txt", "".join(k + "=" + str(v) + "\n" for k, v in manifest.items()).encode())] + list(entries))
    signed = lp(b"") + lp(lp(CERT)) + lp(b"")          # digests, certificates, attributes
    v2 = lp(lp(lp(signed) + lp(b"") + lp(b"")))        # signers: signed data, signatures, public key
    pair = struct.pack("<QI", len(v2) + 4, 0x7109871A) + v2
    size = len(pair) + 24
    block = struct.pack("<Q", size) + pair + struct.pack("<Q", size) + b"APK Sig Block 42"
    eocd = data.rindex(b"PK\x05\x06")
    cd = struct.unpack("<I", data[eocd + 16:eocd + 20])[0]
    return data[:cd] + block + data[cd:eocd + 16] + struct.pack("<I", cd + len(block)) + data[eocd + 20:]

components = [
    ("components/G2_AI_VISION_v1.6.0.apk", {"package": "info.lanbera.g2svision", "versionCode": 160, "label": "G2 AI VISION",
        "activities": ".MoviePanelEntryActivity", "services": "info.lanbera.g2svision.MoviePanelKeysService", "permissions": "android.permission.WRITE_SECURE_SETTINGS"}),
    ("components/STESH.apk", {"package": "ua.tvsearch.app", "versionCode": 12, "label": "STESH", "activities": ".MainActivity"}),
]
built = [(f, m, apk(m)) for f, m in components]
home_manifest = {"package": "info.lanbera.home", "versionCode": 4014, "label": "LANBERA Home", "home": ".MainActivity",
    "services": "info.lanbera.g2modifier.RemoteKeysService", "provider": "info.lanbera.home.handover",
    "permissions": "android.permission.READ_TV_LISTINGS,android.permission.WRITE_SECURE_SETTINGS"}
home = apk(home_manifest, [("assets/payload/rtg2/apps/" + os.path.basename(f), d) for f, m, d in built])
store = apk({"package": "com.android.vending", "versionCode": 84351000, "label": "Google Play Store", "leanback": "com.google.android.finsky.tvmainactivity.TvMainActivity"})
module = zipped([
    ("module.prop", b"id=lanbera_ugoos14_home\nname=LANBERA Home (UGOOS Android 14)\nversion=4.0.14\nversionCode=4014\nauthor=stand-in\ndescription=Blank stand-in module: LANBERA Home as a system app\n"),
    ("system/app/LanberaUgoosHome/LanberaUgoosHome.apk", home)])
notices = b"# Third-party notices\n\nThis kit is a stand-in built by stubs/build-kit.sh: a stand-in adb.exe, blank APKs and a blank Magisk module.\nIt holds no third-party software.\n"
adb = open("stubs/adb/bin/Release/net48/adb.exe", "rb").read()

def info(file, m, data):
    return {"file": file, "label": m["label"], "packageName": m["package"], "Sha256": sha(data), "signerSha256": SIGNER, "versionCode": m["versionCode"]}
files = {"adb/adb.exe": adb, "Home.apk": home, "ugoos14.zip": module, "ugoos-tv-store.apk": store, "THIRD-PARTY-NOTICES.md": notices}
manifest = {"files": {k: sha(v) for k, v in files.items()}, "home": info("Home.apk", home_manifest, home),
    "components": [info(f, m, d) for f, m, d in built]}
payload = zipped([("payload.json", json.dumps(manifest, indent=1, sort_keys=True).encode())] + sorted(files.items()))
os.makedirs("src/Resources", exist_ok=True)
open("src/Resources/payload.zip", "wb").write(payload)

# The sample boxes that have Home installed hold the kit's own Home APK (SK4: through the kit's module).
sk4 = "stubs/boxes/sk4/fs/"
for path, data in [("stubs/boxes/g2/fs/data/app/~~R2FzZGVuSG9tZQ==/info.lanbera.home-TGFuYmVyYUhvbWU=/base.apk", home),
                   (sk4 + "system/app/LanberaUgoosHome/LanberaUgoosHome.apk", home)] + [
                   (sk4 + "data/adb/modules/lanbera_ugoos14_home/" + n, zipfile.ZipFile(io.BytesIO(module)).read(n)) for n in ("module.prop", "system/app/LanberaUgoosHome/LanberaUgoosHome.apk")]:
    os.makedirs(os.path.dirname(path), exist_ok=True)
    open(path, "wb").write(data)

print("PayloadInstaller.ExpectedArchiveSha256 / 'Payload verified:' line: " + sha(payload))
print("InstallTvPlayStoreAsync TV store SHA-256:                        " + sha(store))
print("VerifyInstalledHomeSignerAsync Home signer:                      " + SIGNER)
PY
