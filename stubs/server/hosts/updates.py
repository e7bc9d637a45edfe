"""Stand-in for the update host https://app-updates.example (UpdateTrust.Origin), not the product.

    GET /update.json                the signed envelope the program's update check reads:
                                    {"manifest": "<base64 of the manifest JSON>",
                                     "signature": "<base64 RSA PKCS#1 v1.5 SHA-256 over those bytes>"}
    GET /packages/<version>.zip     the package the manifest names

Both are built from the "updates" section of the data: {"version", "notes", "files": {relative path:
text}}. The package is a zip of those files; the manifest is {version, notes, url, bytes, sha256 (of
the zip), files {path: sha256}}. This host has no private key for the program's UpdateTrust.PublicKey,
so it signs with an RSA-3072 key pair of its own, made on the first request: the program's signature
check refuses the envelope, as it must refuse any envelope its publisher did not sign.
"""
import base64, hashlib, io, json, secrets, zipfile

ORIGIN = "https://app-updates.example"
SHA256_INFO = bytes.fromhex("3031300d060960864801650304020105000420")  # DER DigestInfo prefix
SMALL = [p for p in range(3, 2000, 2) if all(p % q for q in range(3, int(p ** 0.5) + 1, 2))]
key = []


def prime(bits):
    while True:
        n = secrets.randbits(bits) | (3 << (bits - 2)) | 1
        if all(n % p for p in SMALL) and all(pow(a, n - 1, n) == 1 for a in (2, 3, 5, 7, 11, 13)):
            return n


def sign(data):
    if not key:
        while True:
            p, q = prime(1536), prime(1536)
            phi = (p - 1) * (q - 1)
            if p != q and phi % 65537:
                key.extend([p * q, pow(65537, -1, phi)])
                break
    n, d = key
    size = (n.bit_length() + 7) // 8
    t = SHA256_INFO + hashlib.sha256(data).digest()
    block = b"\x00\x01" + b"\xff" * (size - len(t) - 3) + b"\x00" + t
    return pow(int.from_bytes(block, "big"), d, n).to_bytes(size, "big")


def register(srv):
    data = srv.data.get("updates", {})

    def package():
        out = io.BytesIO()
        with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
            for path, text in sorted(data.get("files", {}).items()):
                z.writestr(zipfile.ZipInfo(path, (2020, 1, 1, 0, 0, 0)), text.encode("utf-8"))
        return out.getvalue()

    def handle(req):
        if not data or req.method != "GET":
            return None
        zipped, version = package(), data["version"]
        if req.path == "/packages/%s.zip" % version:
            return srv.reply(200, zipped, "application/zip")
        if req.path != "/update.json":
            return None
        manifest = json.dumps({
            "version": version, "notes": data.get("notes", ""), "url": "%s/packages/%s.zip" % (ORIGIN, version),
            "bytes": len(zipped), "sha256": hashlib.sha256(zipped).hexdigest(),
            "files": {p: hashlib.sha256(t.encode("utf-8")).hexdigest() for p, t in data.get("files", {}).items()},
        }, ensure_ascii=False).encode("utf-8")
        return srv.reply(200, {"manifest": base64.b64encode(manifest).decode(), "signature": base64.b64encode(sign(manifest)).decode()})

    srv.route(["app-updates.example"], handle)
