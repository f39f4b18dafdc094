/*
 * Installs and starts a game profile. Preflight checks the OS and any manually chosen Java before
 * anything is downloaded. Prepare resolves release metadata, the client jar, loader profile,
 * libraries, natives and assets into shared data folders, then saves a LaunchPlan keyed by
 * Fingerprint as a reusable cache. Java finds or installs the runtime. Launch runs these steps in
 * that order, repairs dependencies, writes Blood skin and interface settings, and starts the JVM
 * with the arguments from BuildArgs. Every step reads the shared Disk.State.Settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BloodLauncher {
  public static partial class GameInstall {
    /// <summary>
    /// Prepare rejects any game id not listed here, even when the release manifest offers it.
    /// </summary>
    public static readonly string[] Releases = new[]{"1.21.11","26.1","26.1.1","26.1.2","26.2","26.3"};
    /// <summary>
    /// Per-release pins: Loader is used when a fabric profile leaves LoaderVersion empty, and Api
    /// is the exact Fabric API version_number that Blood installs. Only releases with a pin get the
    /// Blood mod, the mods check in the cache test, interface writing and skin writing. For
    /// example, "26.1" is in Releases but has no pin, so all Blood steps are skipped for it.
    /// </summary>
    public static readonly Dictionary<string,Pin> Pins = new Dictionary<string,Pin>{
      {"1.21.11",new Pin{Loader="0.18.4",Api="0.141.6+1.21.11",Sha=""}},
      {"26.2",new Pin{Loader="0.19.3",Api="0.154.2+26.2",Sha=""}},
      {"26.3",new Pin{Loader="0.20.1",Api="0.165.0+26.3",Sha=""}}
    };
    /// <summary>
    /// Maps a Java major version to a pair of download URL and SHA-256. Java downloads index 0 and
    /// verifies it against index 1. Any other major makes Java throw and ask for a manual runtime.
    /// </summary>
    readonly static Dictionary<int,string[]> Jres=new Dictionary<int,string[]>{{21,new[]{"https://cdn.azul.com/zulu/bin/zulu21.54.107-ca-jre21.0.13-win_x64.zip","9532e56bcf2578b4bbb82507c4e38a17c0332c5918ff6c8b25cd2f71abf42cf9"}},{25,new[]{"https://cdn.azul.com/zulu/bin/zulu25.38.107-ca-jre25.0.5-win_x64.zip","0aee5f9816045d4f33207f266102d25ac7ab83b24506798130f8649d01196aac"}}};
    /// <summary>
    /// Joins every input that changes what Prepare installs. A change to the game, loader, loader
    /// version, Blood flag, Blood version or the trailing constant gives a new string, so the
    /// cached plan no longer matches and a full install runs.
    /// </summary>
    public static string Fingerprint(Profile p){return p.Game+"|"+p.Loader+"|"+p.LoaderVersion+"|"+p.Blood+"|"+AppInfo.BloodVersion+"|3";}
    public static int RequiredJava(string game){return game=="1.21.11"?21:25;} // Minecraft 26.x requires Java 25.
    /// <summary>
    /// True only when no manual Java is set and the system is Windows older than 10 or is not
    /// 64-bit. Windows 7 64-bit with a manual path gives false; the same system without one gives
    /// true. A 64-bit non-Windows system without a manual path gives false.
    /// </summary>
    public static bool AutomaticJavaBlocked(int windowsMajor,bool windows,bool manual,bool is64Bit){return !manual && ((windows && windowsMajor<10) || !is64Bit);}

    /// <summary>
    /// Stops a launch with an IOException before Prepare downloads anything. With a manual runtime
    /// it runs TestJava now, so a wrong Java version fails before any files are fetched.
    /// </summary>
    public static async Task Preflight(Profile p,Action<string> progress,CancellationToken ct) {
      if(p==null) throw new IOException("Create and select a profile first.");
      bool win=Environment.OSVersion.Platform==PlatformID.Win32NT;
      Version windows=win?Disk.WindowsVersion():Environment.OSVersion.Version;
      string selected=Disk.State.Settings.JavaPath;
      bool manual=!string.IsNullOrWhiteSpace(selected);
      int required=RequiredJava(p.Game);
      if(AutomaticJavaBlocked(windows.Major,win,manual,Environment.Is64BitOperatingSystem)){
        // Old Windows gets its own message; any other blocked case reaches the generic 64-bit
        // message below.
        if(win && windows.Major<10) throw new IOException(Disk.WindowsName()+" can open the Blood launcher shell, but Minecraft "+p.Game+" cannot be launched on this Windows version. These releases need Windows 10/11 64-bit and Java "+required+". No game files were downloaded. Use Blood on Windows 10/11, or use the standalone Blood jars in another supported setup.");
        throw new IOException("Minecraft "+p.Game+" cannot be launched because automatic Java "+required+" requires a 64-bit Windows 10/11 setup. No game files were downloaded.");
      }
      if(manual){
        if(!File.Exists(selected)) throw new IOException("Configured java.exe does not exist.");
        progress("Testing the manually selected Java "+required+" runtime…");await TestJava(selected,required,ct);
        // On Windows older than 10, a manual runtime that passed TestJava only produces a progress
        // warning, and the launch continues.
        if(win && windows.Major<10) progress("Unsupported "+Disk.WindowsName()+": continuing only because the manually selected Java runtime passed its version test.");
      }
    }
    /// <summary>
    /// Evaluates a metadata "rules" array. A missing or empty array allows. Otherwise the result
    /// starts as disallowed, and each rule whose os name, arch, version and features all match
    /// overwrites it with its action, so the last matching rule wins. Arch "x86_64" becomes "amd64"
    /// and is used as a regex against this machine's "amd64" or "x86". The feature
    /// has_custom_resolution is wanted only when not fullscreen; every other feature is wanted
    /// false. Example: [allow, disallow os osx] gives allow, because the second rule does not
    /// match.
    /// </summary>
    public static bool Allowed(object o){object[] rules=J.Arr(J.Get(o,"rules"));if(rules.Length==0)return true;bool allow=false;foreach(object rule in rules){object os=J.Get(rule,"os");bool m=true;string n=J.S(os,"name",""),arch=J.S(os,"arch",""),ver=J.S(os,"version","");if(n!=""&&n!="windows")m=false;if(arch!=""){string a=Environment.Is64BitOperatingSystem?"amd64":"x86";if(!Regex.IsMatch(a,arch=="x86_64"?"amd64":arch))m=false;}if(ver!=""&&!Regex.IsMatch(Disk.WindowsVersion().ToString(),ver))m=false;foreach(var f in J.Obj(J.Get(rule,"features"))){bool want=f.Key=="has_custom_resolution"?!Disk.State.Settings.Fullscreen:false;if(want!=Convert.ToBoolean(f.Value))m=false;}if(m)allow=J.S(rule,"action","")=="allow";}return allow;}
    /// <summary>
    /// Plain strings are kept as they are. Object entries are kept only when Allowed, and their
    /// value may be one string or an array of strings.
    /// </summary>
    static List<string> Arguments(object meta,string key){List<string> a=new List<string>();foreach(object it in J.Arr(J.Get(J.Get(meta,"arguments"),key))){if(it is string)a.Add((string)it);else if(Allowed(it)){object v=J.Get(it,"value");if(v is string)a.Add((string)v);else a.AddRange(J.Arr(v).Select(Convert.ToString));}}return a;}

    /// <summary>
    /// Returns the cached plan when it is still valid; otherwise it installs everything and writes
    /// the plan last. A failed or cancelled run therefore never leaves a new plan file behind.
    /// </summary>
    public static async Task<LaunchPlan> Prepare(Profile p,Action<string> progress,CancellationToken ct){
      string root=Disk.Instance(p);Directory.CreateDirectory(root);
      string planFile=Path.Combine(root,".blood-launch-plan.json");
      if(File.Exists(planFile)) {
        try{var cached=J.Serializer().Deserialize<LaunchPlan>(File.ReadAllText(planFile));
          // The cache counts only if the fingerprint matches and every classpath file exists. For
          // pinned fabric Blood profiles, the Blood jar and at least one fabric-api jar must also
          // be in mods. Any read or parse error is swallowed and a full install follows.
          if(cached.Fingerprint==Fingerprint(p)&&cached.Classpath.All(File.Exists)&&
             (!p.Blood||p.Loader!="fabric"||!Pins.ContainsKey(p.Game)||
              (File.Exists(Path.Combine(root,"mods","bloodclient-0.12.0-alpha.7+mc"+p.Game+".jar"))&&Directory.Exists(Path.Combine(root,"mods"))&&Directory.GetFiles(Path.Combine(root,"mods"),"fabric-api-*.jar").Any()))){
            progress("Using verified installed files (offline-ready cache).");return cached;
          }}catch{}
      }
      progress("Reading official release metadata…");
      object manifest=await Net.Json("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",ct);
      // Takes the manifest entry whose id equals the game and whose type is "release". It throws
      // if there is none or the game is not in Releases.
      var v=J.Arr(J.Get(manifest,"versions")).FirstOrDefault(x=>J.S(x,"id","")==p.Game&&J.S(x,"type","")=="release");if(v==null||!Releases.Contains(p.Game))throw new IOException("Release unavailable.");
      string versionJson=Disk.Data("engine","versions",p.Game,p.Game+".json");
      await Net.Download(J.S(v,"url",""),versionJson,J.S(v,"sha1",""),"SHA1",0,ct);
      object meta=J.Parse(File.ReadAllText(versionJson));
      // Defaults to Java 25 when the metadata has no javaVersion. Assets is the asset index id
      // used for the index file name and for assets_index_name.
      var plan=new LaunchPlan{Fingerprint=Fingerprint(p),Game=p.Game,Main=J.S(meta,"mainClass",""),Java=(int)J.N(J.Get(meta,"javaVersion"),"majorVersion",25),Assets=J.S(J.Get(meta,"assetIndex"),"id","")};
      object client=J.Get(J.Get(meta,"downloads"),"client");
      string jar=Disk.Data("engine","versions",p.Game,p.Game+".jar");
      progress("Installing Minecraft client…");await Net.Download(J.S(client,"url",""),jar,J.S(client,"sha1",""),"SHA1",J.N(client,"size",0),ct);
      object loaderProfile=null;
      if(p.Loader=="fabric"||p.Loader=="quilt"){
        string lv=p.LoaderVersion;
        // With an empty LoaderVersion, pinned fabric releases use the pin. Other cases query the
        // loader list for this game and take its first entry.
        if(lv==""){
          if(p.Loader=="fabric"&&Pins.ContainsKey(p.Game)) lv=Pins[p.Game].Loader;
          else{string baseUrl=p.Loader=="fabric"?"https://meta.fabricmc.net/v2":"https://meta.quiltmc.org/v3";
            object[] list=J.Arr(await Net.Json(baseUrl+"/versions/loader/"+Uri.EscapeDataString(p.Game),ct));
            if(list.Length==0)throw new IOException("Loader unavailable for this release.");
            lv=J.S(J.Get(list[0],"loader"),"version","");}
        }
        // Allows only letters, digits, dot, underscore, plus and hyphen before the version goes
        // into the profile URL.
        if(!Regex.IsMatch(lv,"^[0-9A-Za-z._+-]+$"))throw new IOException("Invalid loader version.");
        // A 26.2 fabric profile must use exactly its pinned loader; an explicit override with
        // another version throws.
        if(p.Loader=="fabric"&&p.Game=="26.2"&&lv!="0.19.3")throw new IOException("Blood's 26.2 profile requires Fabric Loader 0.19.3.");
        progress("Installing "+p.Loader+" "+lv+"…");
        string profileUrl=(p.Loader=="fabric"?"https://meta.fabricmc.net/v2":"https://meta.quiltmc.org/v3")+"/versions/loader/"+Uri.EscapeDataString(p.Game)+"/"+Uri.EscapeDataString(lv)+"/profile/json";
        loaderProfile=await Net.Json(profileUrl,ct);
      } else if(p.Loader=="forge"||p.Loader=="neoforge"){
        // Forge and NeoForge installers need a runtime, so Java is resolved here from the metadata
        // major version, before any libraries are fetched.
        var javaPath=await GameInstall.Java(plan.Java,progress,ct);
        loaderProfile=await InstallerLoader(p,javaPath,progress,ct);
      }
      var libraries=new List<object>();
      // Loader libraries are added before vanilla ones, and the loader's mainClass replaces the
      // vanilla one when present.
      if(loaderProfile!=null){
        libraries.AddRange(J.Arr(J.Get(loaderProfile,"libraries")));
        plan.Main=J.S(loaderProfile,"mainClass",plan.Main);
      }
      libraries.AddRange(J.Arr(J.Get(meta,"libraries")));
      // The keys in chosen deduplicate libraries by group, artifact and classifier, ignoring
      // version. The first listing wins, which means loader libraries win. Example: "a.b:c:1.0"
      // and "a.b:c:2.0" both give key "a.b:c:", so only the first is used. The jobs are deferred
      // so nothing downloads until Net.Batch runs.
      HashSet<string> chosen=new HashSet<string>();List<Func<Task>> jobs=new List<Func<Task>>();
      string nativeDir=Disk.Data("engine","natives",p.Id);Directory.CreateDirectory(nativeDir);
      foreach(string part in new[]{"java","jna","lwjgl","netty"})Directory.CreateDirectory(Path.Combine(nativeDir,part));
      foreach(object lib in libraries){
        if(!Allowed(lib))continue;
        // A name with fewer than two parts is used whole as its own key.
        string name=J.S(lib,"name","");string[] parts=name.Split(':');string key=parts.Length>=2?parts[0]+":"+parts[1]+":"+(parts.Length>3?parts[3]:""):name;
        if(!chosen.Add(key))continue;
        object dl=J.Get(lib,"downloads");object art=J.Get(dl,"artifact");
        // Libraries with explicit artifact info are fetched with their listed sha1 and size.
        if(art!=null){
          string path=Disk.Safe(Disk.Data("engine","libraries"),J.S(art,"path",""));
          plan.Classpath.Add(path);jobs.Add(()=>Net.Download(J.S(art,"url",""),path,J.S(art,"sha1",""),"SHA1",J.N(art,"size",0),ct));
        }else if(parts.Length>=3){
          // Builds a Maven path from the coordinates. For example, "x.y:lib:1.2" becomes
          // "x/y/lib/1.2/lib-1.2.jar", and a fourth part is appended as "-classifier". The base
          // URL comes from the library's url field or the default repository.
          bool loaderLibrary=p.Loader=="forge"||p.Loader=="neoforge";string rel=parts[0].Replace('.','/')+"/"+parts[1]+"/"+parts[2]+"/"+parts[1]+"-"+parts[2]+(parts.Length>3?"-"+parts[3]:"")+".jar";
          string path=Disk.Safe(Disk.Data("engine","libraries"),rel);string baseUrl=J.S(lib,"url","https://libraries.minecraft.net/").TrimEnd('/')+"/";string url=baseUrl+rel;
          plan.Classpath.Add(path);jobs.Add(async()=>{
            // For Forge and NeoForge, a library that is already on disk is neither fetched nor
            // checked again.
            if(loaderLibrary&&File.Exists(path)) return;
            // The expected hash is the first space-separated token of the sidecar ".sha1" file.
            string sha=(await Net.Text(url+".sha1",ct)).Trim().Split(' ')[0];
            await Net.Download(url,path,sha,"SHA1",0,ct);
          });
        }
        // Handles the older natives map: the windows classifier name has "${arch}" replaced by 64
        // or 32. The matching classifier is downloaded, and only its DLLs are extracted into
        // nativeDir, capped at 268435456 bytes (256 MiB).
        string nat=J.S(J.Get(lib,"natives"),"windows","").Replace("${arch}",Environment.Is64BitOperatingSystem?"64":"32");
        if(nat!=""){object ci=J.Get(J.Get(dl,"classifiers"),nat);if(ci!=null){string path=Disk.Safe(Disk.Data("engine","libraries"),J.S(ci,"path",""));jobs.Add(async()=>{await Net.Download(J.S(ci,"url",""),path,J.S(ci,"sha1",""),"SHA1",J.N(ci,"size",0),ct);Extract(path,nativeDir,268435456,true);});}}
      }
      // Runs all library jobs with the concurrency given by the Downloads setting.
      progress("Verifying libraries ("+jobs.Count+")…");await Net.Batch(jobs,Disk.State.Settings.Downloads,ct);
      // The client jar goes last on the classpath, after every library. Vanilla arguments come
      // first and the loader's are appended to them.
      plan.Classpath.Add(jar);plan.Jvm=Arguments(meta,"jvm");plan.Args=Arguments(meta,"game");
      if(loaderProfile!=null){plan.Jvm.AddRange(Arguments(loaderProfile,"jvm"));plan.Args.AddRange(Arguments(loaderProfile,"game"));}
      object idx=J.Get(meta,"assetIndex");string assetIndex=Disk.Data("engine","assets","indexes",plan.Assets+".json");
      progress("Reading asset index…");await Net.Download(J.S(idx,"url",""),assetIndex,J.S(idx,"sha1",""),"SHA1",J.N(idx,"size",0),ct);
      // The jobs list is cleared and reused for asset downloads.
      var objs=J.Obj(J.Get(J.Parse(File.ReadAllText(assetIndex)),"objects"));jobs.Clear();
      int done=0,total=objs.Count;
      foreach(var item in objs){
        // The hash must be 40 lowercase hex characters before it forms the path and URL. Its first
        // two characters name the subfolder, for example "ab" for "ab12…".
        string hash=J.S(item.Value,"hash","");if(!Regex.IsMatch(hash,"^[a-f0-9]{40}$"))throw new IOException("Invalid asset hash.");long size=J.N(item.Value,"size",0);
        string dest=Disk.Data("engine","assets","objects",hash.Substring(0,2),hash);
        // done is shared by concurrent jobs, hence Interlocked. Progress is reported every 25
        // assets and at the final one.
        jobs.Add(async()=>{await Net.Download("https://resources.download.minecraft.net/"+hash.Substring(0,2)+"/"+hash,dest,hash,"SHA1",size,ct);int d=Interlocked.Increment(ref done);if(d%25==0||d==total)progress("Game assets "+d+" / "+total);});
      }
      progress("Installing "+total+" game assets. First launch needs internet and disk space…");await Net.Batch(jobs,Disk.State.Settings.Downloads,ct);
      if(p.Blood&&p.Loader=="fabric"&&Pins.ContainsKey(p.Game))
        await Blood(p,ct);
      // Makes sure the runtime exists before the plan is saved, so a cached plan implies Java was
      // installed.
      await Java(plan.Java,progress,ct);
      // Written atomically and last, so a plan file exists only after every earlier step
      // succeeded.
      Disk.Atomic(planFile,J.Stringify(plan));
      progress("Installation verified. Ready to launch.");
      return plan;
    }

    /// <summary>
    /// Extracts a zip with limits. There can be at most 30000 entries. The summed declared sizes
    /// must stay within max, and no entry may exceed 2 GiB. Symlink entries (Unix mode 0xA000 in
    /// the upper 16 bits of ExternalAttributes) are refused. Targets go through Disk.Safe. With
    /// nativeOnly, only .dll files outside META-INF/ are written.
    /// </summary>
    public static void Extract(string archive,string destination,long max,bool nativeOnly=false){
      Directory.CreateDirectory(destination);
      using(ZipArchive z=ZipFile.OpenRead(archive)){
        // The entry count is checked before any file is written.
        long total=0;if(z.Entries.Count>30000)throw new IOException("Too many archive entries.");
        foreach(ZipArchiveEntry e in z.Entries){
          if(e.FullName.EndsWith("/"))continue;
          if(nativeOnly && (!e.FullName.EndsWith(".dll",StringComparison.OrdinalIgnoreCase) || e.FullName.StartsWith("META-INF/")))continue;
          int type=(e.ExternalAttributes>>16)&0xF000;
          if(type==0xA000)throw new IOException("Archive symlinks are not allowed.");
          // This limit uses declared lengths. The read loop below throws if an entry's data runs
          // past its declared Length.
          total+=e.Length;if(total>max || e.Length>2147483648L)throw new IOException("Archive exceeds extraction limit.");
          string target=Disk.Safe(destination,e.FullName);Directory.CreateDirectory(Path.GetDirectoryName(target));
          using(Stream input=e.Open(),output=new FileStream(target,FileMode.Create,FileAccess.Write)){
            byte[] buffer=new byte[65536];long written=0;int n;
            while((n=input.Read(buffer,0,buffer.Length))>0){written+=n;if(written>e.Length)throw new IOException("Invalid archive length.");output.Write(buffer,0,n);}
          }
        }
      }
    }

    /// <summary>
    /// Returns a runtime path for the requested major version. A configured manual path wins once
    /// TestJava passes. Otherwise the OS checks run, then an existing install is reused, then the
    /// runtime is downloaded.
    /// </summary>
    public static async Task<string> Java(int major,Action<string> progress,CancellationToken ct){string manual=Disk.State.Settings.JavaPath;if(!string.IsNullOrWhiteSpace(manual)){if(!File.Exists(manual))throw new IOException("Configured java.exe does not exist.");await TestJava(manual,major,ct);return manual;}
      if(Environment.OSVersion.Platform==PlatformID.Win32NT&&Disk.WindowsVersion().Major<10)throw new IOException("Automatic Java 21/25 requires Windows 10/11. Windows 7 game launch is unsupported; an explicitly selected compatible manual runtime may be attempted at your own risk.");
      if(!Environment.Is64BitOperatingSystem)throw new IOException("These game releases require a 64-bit Windows/Java setup.");
      if(!Jres.ContainsKey(major))throw new IOException("Configure a matching Java runtime in Settings.");
      string home=Disk.Data("runtimes","java-"+major);
      // Runs TestJava on the first java.exe found anywhere under the runtime folder; the archive's
      // nesting depth does not matter.
      if(Directory.Exists(home)){var local=Directory.GetFiles(home,"java.exe",SearchOption.AllDirectories).FirstOrDefault();if(local!=null){await TestJava(local,major,ct);return local;}}
      progress("Downloading verified Azul Java "+major+" for Windows x64…");
      // The archive is checked against the SHA-256 stored in Jres.
      string zip=Disk.Data("cache","java-"+major+".zip");await Net.Download(Jres[major][0],zip,Jres[major][1],"SHA256",0,ct);
      // Extracts into a ".stage" folder and confirms java.exe is there, and only then replaces the
      // home folder. The finally block removes leftovers, so a failed extraction never becomes the
      // runtime. The cap is 1073741824 bytes (1 GiB).
      string stage=home+".stage"; if(Directory.Exists(stage))Directory.Delete(stage,true);
      try{Extract(zip,stage,1073741824L);if(!Directory.GetFiles(stage,"java.exe",SearchOption.AllDirectories).Any())throw new IOException("Java archive lacks java.exe.");if(Directory.Exists(home))Directory.Delete(home,true);Directory.Move(stage,home);}finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
      return Directory.GetFiles(home,"java.exe",SearchOption.AllDirectories).First();
    }

    // Installs the bundled, hash-checked Blood jar and the pinned Fabric API
    // into the profile's mods folder.
    static async Task Blood(Profile p,CancellationToken ct){
      // The expected SHA-256 comes from payload-hashes.json, keyed by file name. A missing entry,
      // read as "", throws before anything is copied.
      string source=Path.Combine(Disk.App,"mods","bloodclient-0.12.0-alpha.7+mc"+p.Game+".jar");
      var hashes=J.Obj(J.Parse(File.ReadAllText(Path.Combine(Disk.App,"payload-hashes.json"))));
      string srcSha=J.S(hashes,Path.GetFileName(source),"");
      if(srcSha==""||Disk.Hash(source,"SHA256")!=srcSha)
        throw new IOException("Bundled Blood JAR failed verification. Reinstall the launcher.");
      string modsDir=Path.Combine(Disk.Instance(p),"mods");Directory.CreateDirectory(modsDir);
      string dest=Path.Combine(modsDir,Path.GetFileName(source));
      // Copies only when the installed jar is missing or its hash differs.
      if(!File.Exists(dest)||Disk.Hash(dest,"SHA256")!=srcSha)File.Copy(source,dest,true);
      // Preserve unrelated user mods, but retire conflicting older Blood jars.
      foreach(string old in Directory.GetFiles(modsDir,"bloodclient-*.jar"))
        if(old!=dest)File.Move(old,old+".disabled-"+DateTime.UtcNow.Ticks);
      // game_versions takes a JSON array, for example ["26.2"], URL-escaped.
      string versionsUrl="https://api.modrinth.com/v2/project/fabric-api/version?game_versions="+
          Uri.EscapeDataString(J.Stringify(new[]{p.Game}));
      object[] versions=J.Arr(await Net.Json(versionsUrl,ct));
      // Only an exact version_number match with the pinned Api is accepted.
      object selected=versions.FirstOrDefault(v=>J.S(v,"version_number","")==Pins[p.Game].Api);
      if(selected==null)throw new IOException("Pinned Fabric API "+Pins[p.Game].Api+" unavailable.");
      // Prefers the file flagged primary, otherwise the first file listed.
      object file=J.Arr(J.Get(selected,"files")).FirstOrDefault(f=>J.B(f,"primary",false))??J.Arr(J.Get(selected,"files")).FirstOrDefault();
      if(file==null)throw new IOException("Fabric API file unavailable.");
      // Verified by SHA-512 and size. The file name from the response is resolved under modsDir
      // through Disk.Safe.
      await Net.Download(J.S(file,"url",""),Disk.Safe(modsDir,J.S(file,"filename","")),J.S(J.Get(file,"hashes"),"sha512",""),"SHA512",J.N(file,"size",0),ct);
      // The API is pinned by version and verified above; retire any copy from another build.
      foreach(string old in Directory.GetFiles(modsDir,"fabric-api-*.jar"))if(Path.GetFileName(old)!=J.S(file,"filename",""))File.Move(old,old+".disabled-"+DateTime.UtcNow.Ticks);
    }

    // Write the selected interface style into Blood's own settings file and
    // its saved presets.
    public static void ApplyInterface(Profile p){
      if(p==null||!p.Blood||p.Loader!="fabric"||!Pins.ContainsKey(p.Game))return;
      // Any UiStyle other than "normal" selects Blood UI.
      string interfaceStyle=Disk.State.Settings.UiStyle=="normal"?"Normal Minecraft":"Blood UI";
      string configDir=Path.Combine(Disk.Instance(p),"config","bloodclient");
      SetInterfaceStyle(Path.Combine(configDir,"settings.json"),interfaceStyle,true);
      string presets=Path.Combine(configDir,"profiles");
      // At most 128 preset files are updated, and presets are never created.
      if(Directory.Exists(presets))foreach(string file in Directory.GetFiles(presets,"*.json",SearchOption.AllDirectories).Take(128))
        SetInterfaceStyle(file,interfaceStyle,false);
    }
    /// <summary>
    /// Edits the JSON as text so everything else in the file stays as it is. Only the main settings
    /// file is created when missing. Files over 8 MiB throw. An existing key has only its first
    /// occurrence replaced; otherwise the key is inserted right after the "values" object's opening
    /// brace.
    /// </summary>
    static void SetInterfaceStyle(string path,string style,bool create){
      if(!File.Exists(path)){if(!create)return;Directory.CreateDirectory(Path.GetDirectoryName(path));Disk.Atomic(path,"{\n  \"version\": 3,\n  \"values\": {\n    \"interface_style\": \""+style+"\"\n  },\n  \"hud\": {}\n}");return;}
      var info=new FileInfo(path);if(info.Length>8*1024*1024)throw new IOException("Blood settings file is too large to update safely: "+path);
      string text=File.ReadAllText(path);
      var existing=new Regex("\"interface_style\"\\s*:\\s*\"[^\"]*\"");
      // The file is rewritten only when the replacement actually changed the text.
      if(existing.IsMatch(text)){string next=existing.Replace(text,"\"interface_style\": \""+style+"\"",1);if(next!=text)Disk.Atomic(path,next);return;}
      Match values=new Regex("\"values\"\\s*:\\s*\\{").Match(text);
      if(!values.Success)throw new IOException("Blood settings format was not recognised, so the UI choice was not written: "+path);
      Disk.Atomic(path,text.Insert(values.Index+values.Length,"\n    \"interface_style\": \""+style+"\","));
    }

    // Apply the selected local skin to Blood itself. Keep unrelated library
    // entries and equip this skin.
    public static void ApplySkin(Profile p,Account account){
      // Returns silently when there is no skin, or the profile is not a pinned fabric Blood
      // profile.
      if(account==null||account.SkinPath==""||!p.Blood||p.Loader!="fabric"||!Pins.ContainsKey(p.Game))return;
      // SkinPath is resolved under the launcher's skins folder; a missing file is skipped.
      string source=Disk.Safe(Path.Combine(Disk.Root,"skins"),account.SkinPath);
      if(!File.Exists(source))return;
      string configDir=Path.Combine(Disk.Instance(p),"config","bloodclient");
      string skinDir=Path.Combine(configDir,"skins");Directory.CreateDirectory(skinDir);
      string library=Path.Combine(skinDir,"library.json");
      object man=File.Exists(library)?J.Parse(File.ReadAllText(library)):J.Parse("{\"version\":1,\"entries\":[],\"equipped\":\"\"}");
      // Only library schema version 1 is accepted, so unknown metadata is left untouched.
      if(J.N(man,"version",0)!=1)throw new IOException("Unknown Blood skin library schema. Existing metadata was not overwritten.");
      var entries=J.Arr(J.Get(man,"entries")).ToList();string hash=Disk.Hash(source,"SHA256");
      // Entries are keyed by the PNG's SHA-256. A new skin adds an entry, up to 64; a known one
      // only has its model updated.
      if(entries.All(e=>J.S(e,"id","")!=hash)){
        if(entries.Count>=64)throw new IOException("Profile's skin library is full.");
        // A skin counts as slim when pixels (50,16) and (54,20) both have alpha below 128. A
        // 32-pixel-high image is marked legacyArms.
        bool legacyArms=false,slimModern=false;using(var image=new Bitmap(source)){slimModern=image.GetPixel(50,16).A<128&&image.GetPixel(54,20).A<128;legacyArms=image.Height==32;}
        entries.Add(new Hashtable{{"id",hash},{"name",account.Name+" local skin"},{"slim",slimModern},{"legacyArms",legacyArms},{"model",account.SkinModel}});
      }else{
        object old=entries.First(e=>J.S(e,"id","")==hash);J.Obj(old)["model"]=account.SkinModel;
      }
      // The PNG is stored under its hash, and the rewritten library equips that hash.
      File.Copy(source,Path.Combine(skinDir,hash+".png"),true);
      Disk.Atomic(library,J.Stringify(new Hashtable{{"version",1},{"entries",entries},{"equipped",hash}}));
    }
    /// <summary>
    /// Order: preflight, authentication, install, dependency repair, Java, Blood skin and interface
    /// settings, then process start.
    /// </summary>
    public static async Task<Process> Launch(Profile p,Action<string> progress,CancellationToken ct){
      if(p==null)throw new IOException("Create and select a profile first.");
      await Preflight(p,progress,ct);
      Session s=await Auth.For(Disk.ActiveAccount,ct);
      LaunchPlan plan=await Prepare(p,progress,ct);
      {
        DependencyReport deps=null;
        if(Disk.State.Settings.AutoDependencies){
          deps=await DependencyResolver.FixAsync(p,progress,ct);
          // If repair changed the loader, the install is redone for the new loader and repair runs
          // once more. A second loader change stops the launch.
          if(deps.LoaderChanged){
            plan=await Prepare(p,progress,ct);deps=await DependencyResolver.FixAsync(p,progress,ct);
            if(deps.LoaderChanged)throw new IOException("The profile loader kept changing during dependency repair. Launch stopped safely; open Mods & packs and run Fix dependencies again.");
          }
        }
        // Any remaining problem stops the launch with the report summary.
        if(deps!=null && deps.Problems.Count>0)throw new IOException("Automatic dependency check could not make this profile safe to launch. Nothing incompatible was guessed.\r\n"+deps.Summary());
      }
      // Resolves the runtime path again; Prepare only ensured it exists.
      string java=await Java(plan.Java,progress,ct);
      // Local skins must be present and equipped in Blood's own library
      // before the game starts.
      ApplySkin(p,Disk.ActiveAccount);
      ApplyInterface(p);
      string cmdline=Join(BuildArgs(p,plan,s));
      // Both output streams are redirected and written line by line to Log.
      var info=new ProcessStartInfo(java,cmdline){WorkingDirectory=Disk.Instance(p),UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};
      var process=Process.Start(info);process.EnableRaisingEvents=true;
      process.OutputDataReceived+=(s2,e)=>{if(e.Data!=null)Log.Write(e.Data);}; process.ErrorDataReceived+=(s2,e)=>{if(e.Data!=null)Log.Write(e.Data);};
      process.BeginOutputReadLine();process.BeginErrorReadLine();
      Log.Write("Launched "+p.Name+" · Minecraft "+p.Game+" · "+(s.Official?"official account":"local/offline identity (not authenticated)"));
      return process;
    }
    // Quote arguments for the Windows command-line splitter.
    public static string Quote(string arg){if(arg.Length>0&&!arg.Any(c=>char.IsWhiteSpace(c)||c=='"'))return arg;var b=new StringBuilder("\"");int slashes=0;foreach(char c in arg){if(c=='\\')slashes++;else if(c=='"'){b.Append('\\',slashes*2+1);b.Append('"');slashes=0;}else{b.Append('\\',slashes);slashes=0;b.Append(c);}}b.Append('\\',slashes*2);b.Append('"');return b.ToString();}
    /// <summary>
    /// Quote leaves an argument as it is unless it is empty or contains whitespace or a quote.
    /// Backslashes are doubled only before a quote or the closing quote. For example, C:\a b\
    /// becomes "C:\a b\\", a"b becomes "a\"b", and an empty string becomes "".
    /// </summary>
    public static string Join(IEnumerable<string> args){return string.Join(" ",args.Select(Quote));}
    // Advanced JVM input is typed by the user, but arbitrary -XX flags can disable verification, enable experimental mechanisms or leak process data; accept only common GC-tuning flags.
    public static string[] Extra(string text){if(string.IsNullOrWhiteSpace(text))return new string[0];
      // Splits on spaces and tabs, so a single flag cannot contain spaces.
      string[] parts=text.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
      // Each token must match the whole pattern. "-XX:+UseG1GC" and "-XX:MaxGCPauseMillis=200"
      // pass; "-Xmx4G" throws, because heap size comes from MemoryMb.
      foreach(string flag in parts)if(!Regex.IsMatch(flag,"^-XX:([+-](UseG1GC|UseParallelGC|ParallelRefProcEnabled|DisableExplicitGC|AlwaysPreTouch)|(MaxGCPauseMillis|G1ReservePercent|G1NewSizePercent|G1MaxNewSizePercent)=[0-9]{1,5})$"))
        throw new IOException("Advanced Java options are restricted to documented GC flags; agents, commands and path overrides are not accepted.");
      return parts;}
    /// <summary>
    /// Builds the JVM command line in this order: heap flags, user GC flags, metadata JVM
    /// arguments, main class, game arguments, then "--fullscreen" if set. Every ${name} in the
    /// metadata arguments must have an entry in map.
    /// </summary>
    public static List<string> BuildArgs(Profile p,LaunchPlan plan,Session s){
      var map=new Dictionary<string,string>();
      map["natives_directory"]=Disk.Data("engine","natives",p.Id);
      map["launcher_name"]="BloodClient";map["launcher_version"]=AppInfo.Version;
      map["classpath"]=string.Join(Path.PathSeparator.ToString(),plan.Classpath);
      map["classpath_separator"]=Path.PathSeparator.ToString();
      map["library_directory"]=Disk.Data("engine","libraries");
      map["auth_player_name"]=s.Name;map["version_name"]=p.Game;map["game_directory"]=Disk.Instance(p);
      map["assets_root"]=Disk.Data("engine","assets");map["assets_index_name"]=plan.Assets;
      // Offline sessions get an empty clientid and "legacy" user_type; a null Xuid becomes "".
      map["auth_uuid"]=s.Uuid;map["auth_access_token"]=s.Token;map["clientid"]=s.Official?Disk.State.Settings.MicrosoftClientId:"";map["auth_xuid"]=s.Xuid??"";
      map["user_type"]=s.Official?"msa":"legacy";map["version_type"]="release";map["user_properties"]="{}";
      map["resolution_width"]=Disk.State.Settings.Width.ToString();map["resolution_height"]=Disk.State.Settings.Height.ToString();
      // Example: "--username=${auth_player_name}" becomes "--username=" plus s.Name. An unknown
      // placeholder throws rather than being passed through.
      Func<string,string> repl=t=>Regex.Replace(t,@"\$\{([^}]+)\}",m=>{if(!map.ContainsKey(m.Groups[1].Value))throw new IOException("Unsupported game argument placeholder: "+m.Groups[1].Value);return map[m.Groups[1].Value];});
      // The initial heap is fixed at 256M; MemoryMb 4096 gives "-Xmx4096M".
      var args=new List<string>{"-Xms256M","-Xmx"+Disk.State.Settings.MemoryMb+"M"};
      args.AddRange(Extra(Disk.State.Settings.ExtraJvm));
      args.AddRange(plan.Jvm.Select(repl)); args.Add(plan.Main); args.AddRange(plan.Args.Select(repl));
      if(Disk.State.Settings.Fullscreen)args.Add("--fullscreen");
      return args;
    }
  }
}
