/*
 * Queries the Modrinth search and version endpoints and installs either one mod jar into an
 * existing profile or a whole .mrpack as a new profile. Both Search overloads pass down to
 * SearchProjects, which checks the sort, type and release against fixed lists before building the
 * facets query. InstallModVersion checks the chosen version against the profile, snapshots the
 * mods folder, downloads the jar with a SHA512 check, and then returns the report from
 * DependencyResolver.FixAsync. InstallVersion downloads a pack into the cache, and Import takes a
 * local file. Both then go through Install, which builds a profile, fills its folder and registers
 * the profile only after every step has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BloodLauncher
{
    public static class Packs
    {
        public static Task<object> Search(string query, int offset, string game, CancellationToken ct)
        {
            // With a blank query there is nothing to rank by relevance, so results are sorted by
            // download count.
            return Search(query, offset, game, string.IsNullOrWhiteSpace(query)?"downloads":"relevance", ct);
        }

        public static Task<object> Search(string query, int offset, string game, string sort, CancellationToken ct)
        {
            return SearchProjects(query, offset, game, sort, "modpack", string.Empty, ct);
        }

        public static async Task<object> SearchProjects(string query, int offset, string game, string sort, string type, string loader, CancellationToken ct)
        {
            // Sort is placed in the URL without escaping, which is why it must match one of these
            // five names.
            if(new[]{"relevance","downloads","follows","newest","updated"}.Contains(sort)==false)throw new IOException("Unknown Modrinth sort order.");
            if(type!="modpack"&&type!="mod")throw new IOException("Unknown Modrinth project type.");
            var filters=new List<string[]>();
            filters.Add(new[]{"project_type:"+type});
            // Projects that do not run on the client are always left out.
            filters.Add(new[]{"client_side!=unsupported"});
            if(game!=string.Empty&&game!="All releases")
            {
                if(GameInstall.Releases.Contains(game)==false)throw new IOException("Unsupported Modrinth release filter.");
                filters.Add(new[]{"versions:"+game});
            }
            // Quilt maps to the fabric category. Any other loader, such as vanilla, adds no
            // category filter.
            if(type=="mod"&&new[]{"fabric","quilt","forge","neoforge"}.Contains(loader)) filters.Add(new[]{"categories:"+(loader=="quilt"?"fabric":loader)});
            // Each facet is its own one-element array inside the list that is serialized to JSON.
            // A negative offset is clamped to 0, and each page has 12 results.
            var url="https://api.modrinth.com/v2/search?limit=12&index="+sort+"&offset="+Math.Max(0,offset)+
                "&query="+Uri.EscapeDataString(query ?? string.Empty)+
                "&facets="+Uri.EscapeDataString(J.Stringify(filters));
            return await Net.Json(url, ct);
        }

        public static Task<object> Versions(string id, CancellationToken ct)
        {
            // A null id becomes empty and fails this check, which allows only letters, digits,
            // underscore and hyphen.
            if(!Regex.IsMatch(id ?? string.Empty,"^[A-Za-z0-9_-]+$")) throw new IOException("Invalid project ID.");
            return Net.Json("https://api.modrinth.com/v2/project/"+Uri.EscapeDataString(id)+"/version", ct);
        }

        public static Task<object> Versions(string id, string game, string loader, CancellationToken ct)
        {
            if(!Regex.IsMatch(id ?? string.Empty,"^[A-Za-z0-9_-]+$")) throw new IOException("Invalid project ID.");
            var loaderQuery=(loader=="fabric"||loader=="quilt"||loader=="forge"||loader=="neoforge")?"&loaders="+Uri.EscapeDataString(J.Stringify(new[]{loader=="quilt"?"fabric":loader})):string.Empty;
            var gameQuery=GameInstall.Releases.Contains(game)?"&game_versions="+Uri.EscapeDataString(J.Stringify(new[]{game})):string.Empty;
            // TrimStart drops the leading "&" whichever filter comes first. For example, loader
            // "forge" with an unlisted game gives "version?loaders=…". With neither filter, the
            // URL ends with a bare "?".
            return Net.Json("https://api.modrinth.com/v2/project/"+Uri.EscapeDataString(id)+"/version?"+(loaderQuery+gameQuery).TrimStart('&'), ct);
        }

        public static async Task<DependencyReport> InstallModVersion(object version, Profile profile, Action<string> progress, CancellationToken ct)
        {
            if(profile==null) throw new IOException("Select a profile first.");
            var gameVersions=J.Arr(J.Get(version,"game_versions")).Select(Convert.ToString).ToArray();
            var loaders=J.Arr(J.Get(version,"loaders")).Select(Convert.ToString).ToArray();
            // An empty game_versions list is accepted for any release.
            if(gameVersions.Length>0&&!gameVersions.Contains(profile.Game,StringComparer.OrdinalIgnoreCase))throw new IOException("That mod version is not for Minecraft "+profile.Game+". Choose a matching version.");
            // An empty loaders list matches any profile. Vanilla and quilt profiles also accept
            // versions built for fabric.
            var loaderMatches=loaders.Length==0||loaders.Contains(profile.Loader,StringComparer.OrdinalIgnoreCase)||(profile.Loader=="vanilla"&&loaders.Contains("fabric",StringComparer.OrdinalIgnoreCase))||(profile.Loader=="quilt"&&loaders.Contains("fabric",StringComparer.OrdinalIgnoreCase));
            if(!loaderMatches)throw new IOException("That mod version does not support this profile loader ("+profile.Loader+").");
            // The primary file is preferred only if it is a .jar; otherwise the first .jar in the
            // list is used.
            var file=J.Arr(J.Get(version,"files")).FirstOrDefault(x=>J.B(x,"primary")&&J.S(x,"filename",string.Empty).EndsWith(".jar",StringComparison.OrdinalIgnoreCase));
            if(file==null) file=J.Arr(J.Get(version,"files")).FirstOrDefault(x=>J.S(x,"filename",string.Empty).EndsWith(".jar",StringComparison.OrdinalIgnoreCase));
            if(file==null) throw new IOException("This version has no mod .jar file.");
            var mods=Path.Combine(Disk.Instance(profile),"mods");
            Directory.CreateDirectory(mods);
            // A snapshot is taken only when jars already exist. If it fails, this is logged and
            // the install still goes ahead.
            try{if(Directory.GetFiles(mods,"*.jar").Length>0)Maintenance.SnapshotMods(profile,"before-mod-change");}catch(Exception exception){Log.Write("Mods backup before install was skipped: "+exception.Message);}
            // GetFileName removes any directory part from the remote filename before it is
            // combined with the mods folder.
            var path=Disk.Safe(mods,Path.GetFileName(J.S(file,"filename",string.Empty)));
            await Net.Download(J.S(file,"url",string.Empty),path,J.S(J.Get(file,"hashes"),"sha512",string.Empty),"SHA512",J.N(file,"size",0),ct);
            progress("Installed "+Path.GetFileName(path)+". Checking everything it needs…");
            return await DependencyResolver.FixAsync(profile,progress,ct);
        }

        public static async Task InstallVersion(object version, string title, bool optional, Action<string> progress, CancellationToken ct)
        {
            var files=J.Arr(J.Get(version,"files")).Where(x=>J.S(x,"filename",string.Empty).EndsWith(".mrpack",StringComparison.OrdinalIgnoreCase)).ToArray();
            // Among the .mrpack files, the primary one is preferred; otherwise the first is taken.
            var file=files.FirstOrDefault(x=>J.B(x,"primary"))??files.FirstOrDefault();
            if(file==null) throw new IOException("This version has no .mrpack file.");
            var pack=Disk.Safe(Disk.Data("cache","modpacks"),Path.GetFileName(J.S(file,"filename",string.Empty)));
            progress("Downloading "+title+" "+J.S(version,"version_number",string.Empty)+"…");
            await Net.Download(J.S(file,"url",string.Empty),pack,J.S(J.Get(file,"hashes"),"sha512",string.Empty),"SHA512",J.N(file,"size",0),ct);
            await Install(pack,title,optional,progress,ct,J.S(version,"project_id",string.Empty),J.S(version,"id",string.Empty));
        }

        public static Task Import(string file, string title, bool optional, Action<string> progress, CancellationToken ct) { return Install(file,title,optional,progress,ct,string.Empty,string.Empty); }

        // A Modrinth .mrpack (modrinth.index.json + overrides/ + client-overrides/) becomes a new profile once every file is in place.
        static async Task Install(string file, string title, bool optional, Action<string> progress, CancellationToken ct, string projectId, string versionId)
        {
            using(var zip=ZipFile.OpenRead(file))
            {
                var entry=zip.GetEntry("modrinth.index.json");
                if(entry==null) throw new IOException("This is not a Modrinth .mrpack: modrinth.index.json is missing.");
                object index; using(var reader=new StreamReader(entry.Open())) index=J.Parse(reader.ReadToEnd());
                var deps=J.Get(index,"dependencies"); var game=J.S(deps,"minecraft",string.Empty);
                // The index must name the game "minecraft" and a supported release. An empty
                // release appears in the message as "(unknown)".
                if(J.S(index,"game",string.Empty)!="minecraft"||!GameInstall.Releases.Contains(game)) throw new IOException("This pack is for Minecraft "+(game.Length==0?"(unknown)":game)+"; supported releases are "+string.Join(", ",GameInstall.Releases)+".");
                // The first key with a non-empty version wins, checked in this order; for example
                // "fabric-loader" gives Loader "fabric" and the key's value becomes LoaderVersion.
                var loader=new[]{"fabric-loader","quilt-loader","forge","neoforge"}.FirstOrDefault(x=>J.S(deps,x,string.Empty).Length>0);
                var profile=new Profile{Id=Guid.NewGuid().ToString("N"),Name=Disk.CleanName(title),Game=game,Loader=loader==null?"vanilla":loader.Replace("-loader",string.Empty),LoaderVersion=loader==null?string.Empty:J.S(deps,loader,string.Empty),Pack=title,Blood=false,PackProjectId=projectId,PackVersionId=versionId};
                var root=Disk.Instance(profile);
                // Any failure while filling the folder deletes the whole instance folder and
                // rethrows, so the profile is never added to the state.
                try
                {
                    Directory.CreateDirectory(root);
                    // A file's client env defaults to "required". "unsupported" files are skipped,
                    // and "optional" ones are kept only when optional is true.
                    var wanted=J.Arr(J.Get(index,"files")).Where(x=>{var env=J.S(J.Get(x,"env"),"client","required");return env!="unsupported"&&(env!="optional"||optional);}).Select(x=>new{Path=Disk.Safe(root,J.S(x,"path",string.Empty)),Info=x}).ToList();
                    int done=0;
                    // Downloads run concurrently, limited by the Downloads setting.
                    await Net.Batch(wanted.Select(x=>(Func<Task>)(async()=>
                    {
                        var hashes=J.Get(x.Info,"hashes"); var sha512=J.S(hashes,"sha512",string.Empty);
                        // SHA512 is used when present, otherwise SHA1, and only the first listed
                        // download URL is tried.
                        await Net.Download(J.Arr(J.Get(x.Info,"downloads")).Select(Convert.ToString).FirstOrDefault()??string.Empty,x.Path,sha512.Length>0?sha512:J.S(hashes,"sha1",string.Empty),sha512.Length>0?"SHA512":"SHA1",J.N(x.Info,"fileSize",0),ct);
                        // Downloads finish in parallel, so the counter is increased atomically.
                        progress("Pack files "+Interlocked.Increment(ref done)+" / "+wanted.Count);
                    })),Disk.State.Settings.Downloads,ct);
                    // overrides/ is extracted before client-overrides/, with overwrite on, so a
                    // client override replaces a file at the same path.
                    foreach(var prefix in new[]{"overrides/","client-overrides/"})
                        foreach(var item in zip.Entries.Where(x=>x.FullName.StartsWith(prefix,StringComparison.Ordinal)&&!x.FullName.EndsWith("/")))
                        {
                            // Entries ending in "/" are directories and were skipped. The prefix
                            // is cut off so that files land relative to the instance folder.
                            var target=Disk.Safe(root,item.FullName.Substring(prefix.Length)); Directory.CreateDirectory(Path.GetDirectoryName(target)); item.ExtractToFile(target,true);
                        }
                }
                catch { try{Directory.Delete(root,true);}catch{} throw; }
                // The new profile becomes the selected one and is saved straight away.
                Disk.State.Profiles.Add(profile); Disk.State.ProfileId=profile.Id; Disk.Save();
                progress("Installed "+profile.Name+" · Minecraft "+game+" · "+profile.Loader+" "+profile.LoaderVersion);
            }
        }
    }
}
