#!/usr/bin/env python3
"""STAND-IN for the outside servers of Blood Client Launcher: Modrinth (API + CDN), Mojang (manifest, version
JSON, client jars, libraries, assets), Fabric (meta + maven), NeoForge / Forge mavens, the GitHub update channel
and Microsoft / Xbox Live / Minecraft services sign-in. Reached as an HTTP proxy (CONNECT host:443, TLS ended
here with a certificate from the CA start.sh makes). Replies are computed from catalog.json and the request;
files are built at start with deterministic bytes (fixed zip times), so hashes stay stable across restarts."""
import argparse, hashlib, io, json, os, re, secrets, ssl, string, struct, sys, time, traceback, zipfile, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote, quote

HOSTS = ("piston-meta.mojang.com piston-data.mojang.com launchermeta.mojang.com libraries.minecraft.net "
         "resources.download.minecraft.net api.modrinth.com cdn.modrinth.com meta.fabricmc.net maven.fabricmc.net "
         "maven.neoforged.net maven.minecraftforge.net raw.githubusercontent.com github.com objects.githubusercontent.com "
         "login.microsoftonline.com user.auth.xboxlive.com xsts.auth.xboxlive.com api.minecraftservices.com textures.minecraft.net").split()
CAT = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog.json"), encoding="utf-8"))
REL = CAT["releases"]; RELIDS = [r["id"] for r in REL]
FILES, REDIRECTS = {}, {}          # (host, path) -> (bytes, content type) / Location
JAR, JSONT, CAFE = "application/java-archive", "application/json; charset=utf-8", b"\xca\xfe\xba\xbe"


class Bad(Exception):
    def __init__(self, status, body=b""): super().__init__(status); self.status, self.body = status, body


def sha(b, alg="sha1"): return hashlib.new(alg, b).hexdigest()
def jb(o): return json.dumps(o, indent=1).encode()
def put(url, data, ctype="application/octet-stream"):
    u = urlsplit(url); FILES[(u.hostname, unquote(u.path))] = (data, ctype)
    return {"sha1": sha(data), "size": len(data), "url": url}
def b62(text, n=8):
    v, a = int(sha(text.encode()), 16), string.digits + string.ascii_letters
    return "".join(a[(v >> (6 * i)) % 62] for i in range(n))
def iso(d): return d if "T" in d else d + "T10:00:00Z"
def games(xs): return [g for x in xs for g in ([r for r in RELIDS[::-1] if r == x[:-2] or r.startswith(x[:-1])] if x.endswith(".x") else [x])]
def invalid(text): return Bad(400, {"error": "invalid_input", "description": text})


def zipb(entries):
    bio = io.BytesIO()
    with zipfile.ZipFile(bio, "w") as z:
        for name, data in entries.items():
            zi = zipfile.ZipInfo(name, (2020, 1, 1, 0, 0, 0)); zi.compress_type = zipfile.ZIP_DEFLATED; zi.external_attr = 0o644 << 16
            z.writestr(zi, data if isinstance(data, bytes) else data.encode())
    return bio.getvalue()


def png(w, h, px):
    raw = b"".join(b"\0" + bytes(c for x in range(w) for c in px(x, y)) for y in range(h))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 6, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw, 9)) + chunk(b"IEND", b"")


def tint(seed, i): d = hashlib.md5(f"{seed}/{i}".encode()).digest(); return (d[0], d[1], d[2], 255)


def skin(seed, slim):
    """64x64 skin in the standard layout; slim arms are 3 px wide, so (50,16) and (54,20) stay transparent."""
    a = 3 if slim else 4
    parts = [((8, 0, 24, 8), (0, 8, 32, 16), 0), ((4, 16, 12, 20), (0, 20, 16, 32), 2), ((20, 16, 36, 20), (16, 20, 40, 32), 1),
             ((44, 16, 44 + 2 * a, 20), (40, 20, 48 + 2 * a, 32), 0), ((20, 48, 28, 52), (16, 52, 32, 64), 2),
             ((36, 48, 36 + 2 * a, 52), (32, 52, 40 + 2 * a, 64), 0)]
    cols = [tint(seed, i) for i in range(3)]
    def px(x, y):
        if y == 12 and x in (10, 13): return (20, 20, 30, 255)
        return next((cols[c] for top, side, c in parts if any(r[0] <= x < r[2] and r[1] <= y < r[3] for r in (top, side))), (0, 0, 0, 0))
    return png(64, 64, px)


def maven(base, name, extra=None):
    """A jar for maven coordinate g:a:v[:classifier] under base; returns its artifact record (path, sha1, size, url)."""
    g, a, v, *c = name.split(":")
    path = f"{g.replace('.', '/')}/{a}/{v}/{a}-{v}{'-' + c[0] if c else ''}.jar"
    entries = {"META-INF/MANIFEST.MF": f"Manifest-Version: 1.0\nImplementation-Title: {a}\nImplementation-Version: {v}\n"}
    entries.update(extra or {f"{g.replace('.', '/')}/{a.replace('-', '_')}/Library.class": CAFE + name.encode()})
    return dict(path=path, **put(base + path, zipb(entries), JAR))


for r in REL: r["date"] = iso(r["date"])
for p in CAT["projects"]:
    p.setdefault("modid", p["slug"].lower()); p.setdefault("type", "mod")
    for v in p["versions"]: v["games"], v["date"] = games(v["games"]), iso(v["date"])
for u in CAT["users"]: u.setdefault("variant", "CLASSIC"); u.setdefault("client_ids", [])


# ---------------------------------------------------------------- Mojang
MCL = "https://libraries.minecraft.net/"


def asset(name, index):
    if name.endswith(".png"): return png(16, 16, lambda x, y: tint(name, (x // 4 + y // 4) % 3))
    if name.endswith((".json", ".mcmeta")): return jb({"asset": name, "index": index})
    return (f"stand-in asset {name}\n" * (8 + len(name) % 9)).encode()


def mojang_lib(e):
    name = e["name"]; lib = {"downloads": {"artifact": maven(MCL, name)}, "name": name}
    if "os" in e: lib["rules"] = [{"action": "allow", "os": {"name": e["os"]}}]
    if "natives" in e:
        lib["natives"], cls, short = e["natives"], {}, name.split(":")[1]
        for osname, cl in e["natives"].items():
            for arch in (["64", "32"] if "${arch}" in cl else [""]):
                key = cl.replace("${arch}", arch)
                native = f"{short}{arch}.dll" if osname == "windows" else f"linux/lib{short}.so"
                cls[key] = maven(MCL, f"{name}:{key}", {native: f"native {key}".encode()})
        lib["downloads"]["classifiers"] = cls; lib["extract"] = {"exclude": ["META-INF/"]}
    return lib


def build_mojang():
    indexes, manifest = {}, []
    for r in REL:
        aid, rid, date = r["assets"], r["id"], r["date"]
        if aid not in indexes:
            objs = {}
            for n in CAT["assets"]:
                d = asset(n, aid); h = sha(d); put(f"https://resources.download.minecraft.net/{h[:2]}/{h}", d); objs[n] = {"hash": h, "size": len(d)}
            idx = jb({"objects": objs})
            indexes[aid] = dict(id=aid, totalSize=sum(o["size"] for o in objs.values()), **put(f"https://piston-meta.mojang.com/v1/packages/{sha(idx)}/{aid}.json", idx, JSONT))
        jar = zipb({"net/minecraft/client/main/Main.class": CAFE + rid.encode(), "version.json": jb({"id": rid, "java_version": r["java"]})})
        vj = jb({"arguments": CAT["arguments"], "assetIndex": indexes[aid], "assets": aid, "complianceLevel": 1,
                 "downloads": {"client": put(f"https://piston-data.mojang.com/v1/objects/{sha(jar)}/client.jar", jar, JAR)}, "id": rid,
                 "javaVersion": {"component": "java-runtime-delta" if r["java"] == 21 else "java-runtime-epsilon", "majorVersion": r["java"]},
                 "libraries": [mojang_lib(e) for e in CAT["libraries"]], "mainClass": "net.minecraft.client.main.Main",
                 "minimumLauncherVersion": 21, "releaseTime": date, "time": date, "type": "release"})
        info = put(f"https://piston-meta.mojang.com/v1/packages/{sha(vj)}/{rid}.json", vj, JSONT)
        manifest.append({"id": rid, "type": "release", "url": info["url"], "time": date, "releaseTime": date, "sha1": info["sha1"], "complianceLevel": 1})
    put("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", jb({"latest": {"release": RELIDS[0], "snapshot": RELIDS[0]}, "versions": manifest}), JSONT)


# ---------------------------------------------------------------- Fabric, NeoForge, Forge
FAB, LOADERS = "https://maven.fabricmc.net/", CAT["fabric"]["loaders"]


def build_loaders():
    for n in CAT["fabric"]["libraries"]: maven(FAB, n)
    for lv in LOADERS:
        maven(FAB, f"net.fabricmc:fabric-loader:{lv}", {"fabric.mod.json": jb({"schemaVersion": 1, "id": "fabricloader", "version": lv}),
                                                        "net/fabricmc/loader/impl/launch/knot/KnotClient.class": CAFE + lv.encode()})
    for g in RELIDS: maven(FAB, f"net.fabricmc:intermediary:{g}", {"mappings/mappings.tiny": f"tiny\t2\t0\tofficial\tintermediary\n# {g}\n"})
    for ins in CAT["installers"]:
        g, v, neo = ins["game"], ins["version"], ins["loader"] == "neoforge"
        base = "https://maven.neoforged.net/releases/" if neo else "https://maven.minecraftforge.net/"
        own = f"net.neoforged:neoforge:{v}:universal" if neo else f"net.minecraftforge:forge:{g}-{v}:universal"
        libs = [{"name": n, "downloads": {"artifact": maven(base, n)}} for n in ins["libraries"] + [own]]
        vid = f"neoforge-{v}" if neo else f"{g}-forge-{v}"
        game = ["--fml.neoForgeVersion", v, "--fml.mcVersion", g, "--launchTarget", "forgeclient"] if neo else ["--launchTarget", "forge_client", "--fml.forgeVersion", v, "--fml.mcVersion", g]
        version = {"id": vid, "inheritsFrom": g, "type": "release", "releaseTime": REL[-1]["date"], "time": REL[-1]["date"], "mainClass": ins["main"],
                   "arguments": {"game": game, "jvm": ["-DlibraryDirectory=${library_directory}", "-DignoreList=client-extra,${version_name}.jar"]}, "libraries": libs}
        profile = {"spec": 1, "profile": "NeoForge" if neo else "forge", "version": vid, "minecraft": g, "json": "/version.json",
                   "path": own, "data": {}, "processors": [], "libraries": libs}
        path = f"net/neoforged/neoforge/{v}/neoforge-{v}-installer.jar" if neo else f"net/minecraftforge/forge/{g}-{v}/forge-{g}-{v}-installer.jar"
        put(base + path, zipb({"version.json": jb(version), "install_profile.json": jb(profile),
                               "META-INF/MANIFEST.MF": "Manifest-Version: 1.0\nMain-Class: net.minecraftforge.installer.SimpleInstaller\n"}), JAR)


def fabric_meta(method, path, q, body, hd):
    m = re.fullmatch(r"/v2/versions/loader/([^/]+)(?:/([^/]+)/profile/json)?", path)
    if not m: return None
    g, lv = m.groups()
    if g not in RELIDS: return (400, "no mappings version found for " + g) if lv else (200, [])
    if lv is None:
        return 200, [{"loader": {"separator": "+", "build": 300 - i, "maven": f"net.fabricmc:fabric-loader:{v}", "version": v, "stable": True},
                      "intermediary": {"maven": f"net.fabricmc:intermediary:{g}", "version": g, "stable": True}} for i, v in enumerate(LOADERS)]
    if lv not in LOADERS: return 400, "no loader version found for " + g
    date = REL[RELIDS.index(g)]["date"]
    libs = CAT["fabric"]["libraries"] + [f"net.fabricmc:intermediary:{g}", f"net.fabricmc:fabric-loader:{lv}"]
    return 200, {"id": f"fabric-loader-{lv}-{g}", "inheritsFrom": g, "releaseTime": date, "time": date, "type": "release",
                 "mainClass": "net.fabricmc.loader.impl.launch.knot.KnotClient", "arguments": {"game": [], "jvm": ["-DFabricMcEmu= net.minecraft.client.main.Main "]},
                 "libraries": [{"name": n, "url": FAB} for n in libs]}


# ---------------------------------------------------------------- Modrinth
PROJECTS, BYSLUG, VERSIONS, BYHASH = CAT["projects"], {}, {}, {}
CDN = "https://cdn.modrinth.com/data/"


def dep(d):
    """Catalog dependency: "slug" required, "?slug" optional, "!slug" incompatible, "slug@version" by version id, "file:name" external."""
    kind, d = {"!": "incompatible", "?": "optional"}.get(d[0], "required"), d.lstrip("!?")
    if d.startswith("file:"): return kind, None, None, d[5:]
    slug, _, ver = d.partition("@")
    return kind, BYSLUG[slug.lower()], ver or None, None


def mod_jar(p, ver, loaders):
    v, mid = ver["v"], p["modid"]
    entries = {f"{mid.replace('-', '_')}/{mid.title().replace('_', '').replace('-', '')}Mod.class": CAFE + v.encode()}
    if "fabric" not in loaders:
        entries["META-INF/neoforge.mods.toml" if "neoforge" in loaders else "META-INF/mods.toml"] = (
            f'modLoader="javafml"\nloaderVersion="[1,)"\nlicense="MIT"\n[[mods]]\nmodId="{mid}"\nversion="{v}"\ndisplayName="{p["title"]}"\n')
        return zipb(entries)
    gs = ver["games"]
    depends, breaks = {"fabricloader": ">=0.16.0", "minecraft": gs if len(gs) > 1 else gs[0]}, {}
    for d in ver.get("deps", []):
        kind, target, _, _ = dep(d)
        if target and kind != "optional": (depends if kind == "required" else breaks)[target["modid"]] = "*"
    depends.update(ver.get("depends", {}))
    fmj = {"schemaVersion": 1, "id": mid, "version": v, "name": p["title"], "description": p["description"], "authors": [p["author"]],
           "environment": p.get("environment", "*"), "depends": depends}
    if breaks: fmj["breaks"] = breaks
    for nid, nv in p.get("embeds", []):
        entries[f"META-INF/jars/{nid}-{nv}.jar"] = zipb({"fabric.mod.json": jb({"schemaVersion": 1, "id": nid, "version": nv, "depends": {"fabricloader": ">=0.4.0"}})})
        fmj.setdefault("jars", []).append({"file": f"META-INF/jars/{nid}-{nv}.jar"})
    entries["fabric.mod.json"] = json.dumps(fmj, indent=2)
    return zipb(entries)


def mrpack(p, ver, loaders):
    files = []
    for spec in ver["files"]:            # "slug@version", "?slug@version" = optional on the client
        slug, _, v = spec.lstrip("?").partition("@")
        f = next(x for x in BYSLUG[slug.lower()]["records"] if x["version_number"] == v)["files"][0]
        env = "optional" if spec[0] == "?" else "required"
        files.append({"path": "mods/" + f["filename"], "hashes": dict(f["hashes"]), "env": {"client": env, "server": env}, "downloads": [f["url"]], "fileSize": f["size"]})
    key = {"fabric": "fabric-loader"}.get(loaders[0], loaders[0])
    index = {"formatVersion": 1, "game": "minecraft", "versionId": ver["v"], "name": p["title"], "summary": p["description"],
             "files": files, "dependencies": {"minecraft": ver["games"][0], key: ver["loader_version"]}}
    entries = {"modrinth.index.json": json.dumps(index, indent=1)}
    for folder in ("overrides", "client-overrides", "server-overrides"):
        for rel, text in ver.get(folder.replace("-", "_"), {}).items(): entries[f"{folder}/{rel}"] = text
    return zipb(entries)


def build_modrinth():
    for p in PROJECTS:
        p["records"] = []; BYSLUG[p["slug"].lower()] = BYSLUG[p["id"].lower()] = p
        put(f"{CDN}{p['id']}/icon.png", png(32, 32, lambda x, y, s=p["slug"]: tint(s, (x // 8 + y // 8) % 3)), "image/png")
    for p in sorted(PROJECTS, key=lambda p: p["type"] == "modpack"):          # mods first: packs point at their files
        vers, pack = sorted(p["versions"], key=lambda v: v["date"]), p["type"] == "modpack"
        for i, ver in enumerate(vers):
            loaders, vid = ver.get("loaders", p.get("loaders", ["fabric"])), b62(p["slug"] + "|" + ver["v"])
            data = mrpack(p, ver, loaders) if pack else mod_jar(p, ver, loaders)
            fname = f"{p['slug']}-{ver['v']}.{'mrpack' if pack else 'jar'}"
            url = put(f"{CDN}{p['id']}/versions/{vid}/{quote(fname)}", data, "application/x-modrinth-modpack+zip" if pack else JAR)["url"]
            deps = [{"version_id": b62(t["slug"] + "|" + dv) if dv else None, "project_id": t["id"] if t and not dv else None, "file_name": fn, "dependency_type": k}
                    for k, t, dv, fn in map(dep, ver.get("deps", []))]
            rec = {"id": vid, "project_id": p["id"], "author_id": b62(p["author"]), "featured": i == len(vers) - 1,
                   "name": f"{p['title']} {ver['v']}", "version_number": ver["v"], "changelog": f"{p['title']} {ver['v']}",
                   "dependencies": deps, "game_versions": ver["games"], "version_type": ver.get("type", "release"), "loaders": loaders,
                   "status": "listed", "date_published": ver["date"], "downloads": p["downloads"] * (i + 1) // (len(vers) * 3),
                   "files": [{"hashes": {"sha1": sha(data), "sha512": sha(data, "sha512")}, "url": url, "filename": fname,
                              "primary": True, "size": len(data), "file_type": None}]}
            p["records"].insert(0, rec); VERSIONS[vid] = rec                     # newest first
            for h in rec["files"][0]["hashes"].values(): BYHASH[h] = rec


def hit(p):
    loaders = sorted({l for r in p["records"] for l in r["loaders"]})
    return {"project_id": p["id"], "project_type": p["type"], "slug": p["slug"], "author": p["author"], "title": p["title"],
            "description": p["description"], "categories": p["categories"] + loaders, "display_categories": p["categories"] + loaders,
            "versions": [g for g in RELIDS[::-1] if any(g in r["game_versions"] for r in p["records"])],
            "downloads": p["downloads"], "follows": p["follows"], "icon_url": f"{CDN}{p['id']}/icon.png",
            "date_created": p["records"][-1]["date_published"], "date_modified": p["records"][0]["date_published"],
            "latest_version": p["records"][0]["id"], "client_side": p.get("client_side", "required"), "server_side": p.get("server_side", "optional")}


def jparam(q, key):
    try: return json.loads(q[key][0]) if key in q else None
    except ValueError: raise invalid(f"Error while parsing {key}: not valid JSON")


def facet_ok(h, facet):
    m = re.fullmatch(r"([a-z_]+)\s*(!=|:|=)\s*(.*)", facet if isinstance(facet, str) else "")
    if not m: raise invalid(f"Invalid facet {facet!r}: facets are an array of arrays of \"key:value\"")
    key, op, val = m.groups(); have = h.get(key)
    return (val.lower() in [str(x).lower() for x in (have if isinstance(have, list) else [have])]) == (op != "!=")


def search(q):
    words = q.get("query", [""])[0].lower().split()
    facets, index = jparam(q, "facets") or [], q.get("index", ["relevance"])[0]
    if index not in ("relevance", "downloads", "follows", "newest", "updated"): raise invalid(f"Invalid index {index}")
    offset, limit = int(q.get("offset", ["0"])[0]), min(100, int(q.get("limit", ["10"])[0]))
    scored = []
    for p in PROJECTS:
        h, title, slug, desc = hit(p), p["title"].lower(), p["slug"].lower(), p["description"].lower()
        if any(w not in f"{title} {slug} {desc}" for w in words) or not all(any(facet_ok(h, f) for f in g) for g in facets): continue
        scored.append((sum(3 * (w in title) + 2 * (w in slug) + (w in desc) for w in words) + 10 * (" ".join(words) in (title, slug)), h))
    key = {"relevance": lambda s: (s[0], s[1]["downloads"]), "downloads": lambda s: s[1]["downloads"], "follows": lambda s: s[1]["follows"],
           "newest": lambda s: s[1]["date_created"], "updated": lambda s: s[1]["date_modified"]}[index]
    hits = [h for _, h in sorted(scored, key=key, reverse=True)]
    return {"hits": hits[offset:offset + limit], "offset": offset, "limit": limit, "total_hits": len(hits)}


def project_json(p):
    h = hit(p)
    return {"id": p["id"], "slug": p["slug"], "project_type": p["type"], "title": p["title"], "description": p["description"],
            "body": p["description"], "published": h["date_created"], "updated": h["date_modified"], "status": "approved",
            "client_side": h["client_side"], "server_side": h["server_side"], "downloads": p["downloads"], "followers": p["follows"],
            "categories": p["categories"], "game_versions": h["versions"], "loaders": sorted({l for r in p["records"] for l in r["loaders"]}),
            "versions": [r["id"] for r in p["records"][::-1]], "icon_url": h["icon_url"]}


def modrinth(method, path, q, body, hd):
    gone = 404, {"error": "not_found", "description": "The requested item(s) were not found or no authorization to access them"}
    if path == "/v2/search" and method == "GET": return 200, search(q)
    if path == "/v2/version_files" and method == "POST":
        try: req = json.loads(body or b"{}"); hashes, alg = [h.lower() for h in req["hashes"]], req.get("algorithm", "sha1")
        except (ValueError, KeyError, TypeError, AttributeError): raise invalid("expected {\"hashes\": [...], \"algorithm\": \"sha1\"}")
        if alg not in ("sha1", "sha512"): raise invalid("algorithm must be sha1 or sha512")
        return 200, {h: BYHASH[h] for h in hashes if h in BYHASH and BYHASH[h]["files"][0]["hashes"][alg] == h}
    m = re.fullmatch(r"/v2/(project|version|version_file)/([^/]+)(/version)?", path)
    if not m or method != "GET": return None
    kind, key, sub = m.groups()
    found = {"project": BYSLUG.get(key.lower()), "version": VERSIONS.get(key), "version_file": BYHASH.get(key.lower())}[kind]
    if not found or (sub and kind != "project"): return gone
    if kind != "project": return 200, found
    p = found
    if not sub: return 200, project_json(p)
    loaders, gs = jparam(q, "loaders"), jparam(q, "game_versions")
    return 200, [r for r in p["records"] if (not loaders or set(loaders) & set(r["loaders"])) and (not gs or set(gs) & set(r["game_versions"]))]


# ---------------------------------------------------------------- update channel (raw -> github 302 -> objects)
def build_channels():
    for path, ch in CAT["channels"].items():
        data = b"MZ" + (f"Blood Client Launcher {ch['version']} installer (stand-in)\n" * 2000).encode()
        asset_url = put(f"https://objects.githubusercontent.com/github-production-release-asset-2e65be/{b62(ch['installer'], 9)}/{ch['installer']}", data)["url"]
        dl = f"https://github.com/{CAT['update_repo']}/releases/download/v{ch['version']}/{ch['installer']}"
        REDIRECTS[("github.com", urlsplit(dl).path)] = asset_url + "?response-content-disposition=attachment"
        put("https://raw.githubusercontent.com" + path, jb({"version": ch["version"], "url": dl, "sha256": sha(data, "sha256"), "notes": ch["notes"]}), "text/plain; charset=utf-8")


# ---------------------------------------------------------------- Microsoft / Xbox / Minecraft sign-in
USERS, DEVICES, MS, REFRESH, XBL, XSTS, MC = CAT["users"], {}, {}, {}, {}, {}, {}
UHS = {u["name"]: str(int(sha(u["name"].encode())[:15], 16)) for u in USERS}


def build_skins():
    for u in USERS:
        data = skin(u["name"], u["variant"] == "SLIM"); u["skin"] = sha(data, "sha256")
        put(f"https://textures.minecraft.net/texture/{u['skin']}", data, "image/png")


def stamp(t=0): return time.strftime("%Y-%m-%dT%H:%M:%S.0000000Z", time.gmtime(time.time() + t))
def oauth_err(err, desc): return 400, {"error": err, "error_description": desc, "error_codes": [70000], "timestamp": stamp()}


def microsoft(method, path, q, body, hd):
    form = {k: v[0] for k, v in parse_qs((body or b"").decode()).items()}
    if method == "POST" and path == "/consumers/oauth2/v2.0/devicecode":
        cid, scope = form.get("client_id", ""), form.get("scope", "")
        if not cid: return oauth_err("invalid_request", "AADSTS900144: The request body must contain the parameter 'client_id'.")
        if "xboxlive.signin" not in scope.lower(): return oauth_err("invalid_scope", "AADSTS70011: The provided value for 'scope' is not valid.")
        code, user_code = secrets.token_urlsafe(32), "".join(secrets.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(8))
        user = next((u for u in USERS if cid in u["client_ids"]), USERS[0])
        DEVICES[code] = {"client_id": cid, "scope": scope, "user": user, "polls": 0, "until": time.time() + 900}
        return 200, {"device_code": code, "user_code": user_code, "verification_uri": "https://www.microsoft.com/link", "expires_in": 900, "interval": 1,
                     "message": f"To sign in, use a web browser to open the page https://www.microsoft.com/link and enter the code {user_code} to authenticate."}
    if method != "POST" or path != "/consumers/oauth2/v2.0/token": return None
    grant, cid = form.get("grant_type", ""), form.get("client_id", "")
    if grant == "urn:ietf:params:oauth:grant-type:device_code":
        d = DEVICES.get(form.get("device_code", ""))
        if not d or d["client_id"] != cid or time.time() > d["until"]: return oauth_err("expired_token", "AADSTS70020: The device_code is not valid or has expired.")
        d["polls"] += 1
        if d["polls"] == 1: return oauth_err("authorization_pending", "AADSTS70016: Authorization is pending. Continue polling.")
        del DEVICES[form["device_code"]]; user, scope = d["user"], d["scope"]
    elif grant == "refresh_token":
        r = REFRESH.get(form.get("refresh_token", ""))
        if not r or r[1] != cid: return oauth_err("invalid_grant", "AADSTS70000: The provided refresh_token is not valid.")
        user, scope = r[0], form.get("scope", r[2])
    else: return oauth_err("unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.")
    tok = {"token_type": "Bearer", "scope": scope, "expires_in": 3600, "ext_expires_in": 3600, "access_token": "EwA" + secrets.token_urlsafe(60)}
    MS[tok["access_token"]] = user
    if "offline_access" in scope.lower(): tok["refresh_token"] = "M.C5" + secrets.token_urlsafe(48); REFRESH[tok["refresh_token"]] = (user, cid, scope)
    return 200, tok


def xbox(method, path, q, body, hd):
    if method != "POST" or path not in ("/user/authenticate", "/xsts/authorize"): return None
    try: req = json.loads(body or b"{}"); props = req.get("Properties") or {}
    except (ValueError, AttributeError): raise Bad(400)
    if path == "/user/authenticate":
        ticket = str(props.get("RpsTicket", ""))
        if req.get("RelyingParty") != "http://auth.xboxlive.com" or props.get("AuthMethod") != "RPS" or not ticket.startswith("d="): raise Bad(400)
        user, store, life, claim = MS.get(ticket[2:]), XBL, 14 * 86400, {}
    else:
        if req.get("RelyingParty") != "rp://api.minecraftservices.com/" or props.get("SandboxId") != "RETAIL": raise Bad(400)
        user, store, life = XBL.get((props.get("UserTokens") or [""])[0]), XSTS, 16 * 3600
        if user and user.get("xerr"): return 401, {"Identity": "0", "XErr": user["xerr"], "Message": "", "Redirect": "https://start.ui.xboxlive.com/CreateAccount"}
        claim = {"xid": str(2535400000000000 + int(UHS[user["name"]]) % 10 ** 11)} if user else {}
    if not user: raise Bad(401)
    tok = secrets.token_urlsafe(90); store[tok] = user
    return 200, {"IssueInstant": stamp(), "NotAfter": stamp(life), "Token": tok, "DisplayClaims": {"xui": [dict(uhs=UHS[user["name"]], **claim)]}}


def mcservices(method, path, q, body, hd):
    if method == "POST" and path == "/authentication/login_with_xbox":
        try: m = re.fullmatch(r"XBL3\.0 x=([0-9]+);(.+)", str(json.loads(body or b"{}").get("identityToken", "")))
        except (ValueError, AttributeError): raise Bad(400)
        user = m and XSTS.get(m.group(2))
        if not user or UHS[user["name"]] != m.group(1): return 401, {"path": path, "errorMessage": "Invalid app registration or identity token"}
        tok = "eyJraWQiOiJhYzg0YSIsImFsZyI6IkhTMjU2In0." + secrets.token_urlsafe(120); MC[tok] = user
        return 200, {"username": sha(user["uuid"].encode())[:32], "roles": [], "access_token": tok, "token_type": "Bearer", "expires_in": 86400}
    if method != "GET" or path != "/minecraft/profile": return None
    auth = hd.get("Authorization", "")
    user = MC.get(auth[7:]) if auth.startswith("Bearer ") else None
    if not user: return 401, {"path": path, "errorType": "UnauthorizedOperationException", "error": "UnauthorizedOperationException", "errorMessage": ""}
    if not user.get("owns_game", True): return 404, {"path": path, "errorType": "NOT_FOUND", "error": "NOT_FOUND", "errorMessage": "The server has not found anything matching the request URI"}
    return 200, {"id": user["uuid"], "name": user["name"], "profileActions": {}, "capes": [],
                 "skins": [{"id": b62(user["skin"]) + "-" + user["uuid"][:8], "state": "ACTIVE", "url": f"https://textures.minecraft.net/texture/{user['skin']}",
                            "textureKey": user["skin"], "variant": user["variant"]}]}


API = {"api.modrinth.com": modrinth, "meta.fabricmc.net": fabric_meta, "login.microsoftonline.com": microsoft,
       "user.auth.xboxlive.com": xbox, "xsts.auth.xboxlive.com": xbox, "api.minecraftservices.com": mcservices}


# ---------------------------------------------------------------- HTTP
def dispatch(method, host, path, q, body, hd, out):
    if host not in HOSTS: return 502, {"error": "unknown_host", "description": f"the stand-in does not serve {host}"}
    host = "piston-meta.mojang.com" if host == "launchermeta.mojang.com" else host
    if (host, path) in REDIRECTS: out["Location"] = REDIRECTS[(host, path)]; return 302, b""
    r = API[host](method, path, q, body, hd) if host in API else None
    if r is not None: return r
    f = FILES.get((host, path))
    if f is None and path.endswith(".sha1") and (host, path[:-5]) in FILES: f = (sha(FILES[(host, path[:-5])][0]).encode(), "text/plain")
    if f is None or method not in ("GET", "HEAD"): return 404, {"error": "not_found", "description": f"no such route or file: https://{host}{path}"}
    data, out["Content-Type"] = f
    out["Accept-Ranges"] = "bytes"
    m = re.fullmatch(r"bytes=(\d+)-(\d*)", hd.get("Range", "").strip())
    if not m: return 200, data
    start, end = int(m.group(1)), min(int(m.group(2) or len(data) - 1), len(data) - 1)
    if start > end: out["Content-Range"] = f"bytes */{len(data)}"; return 416, b""
    out["Content-Range"] = f"bytes {start}-{end}/{len(data)}"; return 206, data[start:end + 1]


class Handler(BaseHTTPRequestHandler):
    protocol_version, tunnel, server_version = "HTTP/1.1", None, "stand-in"

    def log_message(self, *a): pass

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0].lower(); ok = host in HOSTS
        sys.stderr.write(f"{time.strftime('%H:%M:%S')} CONNECT {self.path}{'' if ok else ' -> 502, not a stand-in host'}\n")
        self.send_response_only(200 if ok else 502, "Connection established" if ok else "Bad Gateway")
        if not ok: self.send_header("Content-Length", "0"); self.close_connection = True
        self.end_headers(); self.wfile.flush()
        if not ok: return
        try: self.connection = CTX.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            sys.stderr.write(f"  TLS with the client failed for {host}: {e}\n"); self.close_connection = True; return
        self.rfile, self.wfile, self.tunnel, self.close_connection = self.connection.makefile("rb"), self.connection.makefile("wb"), host, False

    def do_GET(self): self.route("GET")
    def do_HEAD(self): self.route("HEAD")
    def do_POST(self): self.route("POST")

    def route(self, method):
        u = urlsplit(self.path)          # absolute URI (plain proxy request) or path (inside a CONNECT tunnel)
        host = (u.hostname or (self.headers.get("Host") or self.tunnel or "").rsplit(":", 1)[0]).lower()
        body, out = self.rfile.read(int(self.headers.get("Content-Length") or 0)), {"Content-Type": JSONT}
        try: status, data = dispatch(method, host, unquote(u.path), parse_qs(u.query), body, self.headers, out)
        except Bad as e: status, data = e.status, e.body
        except Exception: traceback.print_exc(); status, data = 500, {"error": "stand_in_error", "description": "stand-in server error"}
        if not isinstance(data, bytes): data = json.dumps(data).encode()
        self.send_response(status); out["Content-Length"] = str(len(data))
        for k, v in out.items(): self.send_header(k, v)
        self.end_headers()
        if method != "HEAD": self.wfile.write(data)
        rng = self.headers.get("Range")
        sys.stderr.write(f"{time.strftime('%H:%M:%S')} {method} https://{host}{u.path}{'?' + u.query if u.query else ''}{' ' + rng if rng else ''} -> {status} {len(data)}\n")


def main():
    global CTX
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=0); ap.add_argument("--state", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), ".state"))
    ap.add_argument("--hosts", action="store_true", help="print the served host names and exit")
    a = ap.parse_args()
    if a.hosts: print("\n".join(HOSTS)); return
    CTX = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    CTX.load_cert_chain(os.path.join(a.state, "server.pem"), os.path.join(a.state, "server.key"))
    build_mojang(); build_loaders(); build_modrinth(); build_channels(); build_skins()
    ThreadingHTTPServer.daemon_threads = True
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    st = lambda n: os.path.join(a.state, n)
    with open(st("pid"), "w") as f: f.write(str(os.getpid()))
    with open(st("port.tmp"), "w") as f: f.write(str(srv.server_address[1]))
    os.replace(st("port.tmp"), st("port"))
    sys.stderr.write(f"stand-in server: {len(FILES)} files, proxy at http://127.0.0.1:{srv.server_address[1]}\n"); sys.stderr.flush()
    srv.serve_forever()


if __name__ == "__main__":
    main()
