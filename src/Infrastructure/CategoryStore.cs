/*
 * Keeps the user's app categories and the records that map app keys to category ids, in a JSON
 * file in the runtime directory that is read when the store is constructed. Resolve turns an
 * AppItem into its category and upgrades older records (name-only keys, a carried legacy category
 * name) along the way, saving quietly. Assign, Delete, Rename, Move and the other editing methods
 * change the in-memory lists and then call Save, which writes the file through a temporary copy
 * and raises Changed. A separate sidecar JSON beside a backup holds the categories of backed-up
 * apps; ImportSidecar reads it and attaches categories to restored programs, creating only
 * categories that some program will actually receive. Writing stops when the stored file has a
 * newer Version, and a file that could not be read is copied aside before the first overwrite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// UI category definition and per-app assignment store.
    /// The control UI owns this file, so logical categories can exist without portable binaries.
    ///
    /// Moving an app out of a category changes only the app assignment; the actual
    /// portable app folder is never touched here.
    /// </summary>
    public sealed class CategoryStore
    {
        /// <summary>
        /// Id of the fallback category. Being uncategorized is stored as a missing key in
        /// _assignments: SetAssignment and Delete remove the key rather than store this id.
        /// </summary>
        public const string UncategorizedId = "uncategorized";
        public const string UncategorizedName = "미분류";
        public const string FileName = "ui_categories.json";
        /// <summary>백업에 붙는 분류 파일 이름 — 백업 폴더 "바깥"(압축 파일 옆)에 둔다</summary>
        public const string SidecarSuffix = ".categories.json";
        /// <summary>
        /// ImportSidecar throws when a sidecar's Schema differs from this value and skips a sidecar
        /// whose Version is above SidecarVersion. A sidecar with no Version is read as version 1.
        /// </summary>
        private const string SidecarSchema = "PortableManager.ProgramCategories";
        private const int SidecarVersion = 2;
        /// <summary>
        /// Raised only by Save. SaveQuiet writes without raising it, so the migrations done inside
        /// Resolve and Load persist without notifying listeners.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Matched by index with BuiltInDefaultColors, so the two arrays must keep the same length
        /// and order. They are used when seeding after a failed load and by DefaultColorOf.
        /// </summary>
        private static readonly string[] BuiltInDefaultNames =
        {
            "유틸리티", "인터넷", "멀티미디어", "문서", "개발", "시스템"
        };

        private static readonly Color[] BuiltInDefaultColors =
        {
            Color.FromArgb( 83, 156,132), // teal
            Color.FromArgb( 45,181,190), // cyan
            Color.FromArgb(151,106,214), // purple
            Color.FromArgb( 88,166, 97), // green
            Color.FromArgb(222,153, 50), // yellow
            Color.FromArgb( 74,132,202)  // blue
        };

        /// <summary>
        /// Color given to the uncategorized entry when Load creates it; DefaultColorOf also returns
        /// it for any category flagged BuiltIn.
        /// </summary>
        private static readonly Color UncategorizedColor = Color.FromArgb(128,138,150);

        private readonly string _filePath;
        /// <summary>
        /// Older color preference file. LoadLegacyColors reads it only when no category file exists
        /// yet.
        /// </summary>
        private readonly string _legacyColorPath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Stored in no particular order; the Order field decides the position, and Categories
        /// returns the sorted view.
        /// </summary>
        private readonly List<CategoryInfo> _categories = new List<CategoryInfo>();
        /// <summary>
        /// The key is an exact app key (item.Key or AppKeys.For) or an older name-only key from
        /// AppKeys.NameKey; the value is a category id. Keys are compared ordinally, so keys that
        /// differ only in case are separate records.
        /// </summary>
        private readonly Dictionary<string,string> _assignments =
            new Dictionary<string,string>(StringComparer.Ordinal);
        /// <summary>
        /// True only when the file existed and parsed without an exception. Load uses it to decide
        /// whether to seed default categories.
        /// </summary>
        private bool _loadedFromFile;
        /// <summary>
        /// When false, Load skips the default categories and the legacy color migration, but still
        /// adds the uncategorized entry.
        /// </summary>
        private readonly bool _withProgramDefaults = true;

        public CategoryStore(string runtimeDirectory)
            : this(runtimeDirectory, FileName, true) { }

        /// <summary>
        /// A null runtimeDirectory becomes a relative path, and a blank fileName falls back to
        /// FileName. Load runs before the constructor returns, so constructing the store may create
        /// the file when none exists yet.
        /// </summary>
        public CategoryStore(string runtimeDirectory, string fileName, bool withProgramDefaults)
        {
            _withProgramDefaults = withProgramDefaults;
            _filePath=Path.Combine(runtimeDirectory ?? "",
                string.IsNullOrWhiteSpace(fileName) ? FileName : fileName);
            _legacyColorPath=Path.Combine(runtimeDirectory ?? "","ui_category_colors.json");
            Load();
        }

        public string FilePath { get { return _filePath; } }
        /// <summary>
        /// Reflects the last WriteFile call. It is set when the write is refused for a newer
        /// format, when copying an unreadable file aside fails, or when the write throws, and
        /// cleared after a successful write.
        /// </summary>
        public bool LastSaveFailed { get; private set; }

        public List<CategoryInfo> Categories
        {
            get
            {
                // Each call returns a fresh list, but the CategoryInfo objects are shared with the
                // store, so Move and SortByName can renumber Order through this view.
                List<CategoryInfo> result=new List<CategoryInfo>(_categories);
                result.Sort(delegate(CategoryInfo a,CategoryInfo b)
                {
                    // Puts categories flagged BuiltIn after all the others; the rest are ordered
                    // by ascending Order.
                    if(a.BuiltIn!=b.BuiltIn) return a.BuiltIn?1:-1;
                    return a.Order.CompareTo(b.Order);
                });
                return result;
            }
        }

        /// <summary>
        /// Linear search by exact ordinal id. Callers treat a null result as an unknown or deleted
        /// id.
        /// </summary>
        public CategoryInfo Get(string id)
        {
            foreach(CategoryInfo category in _categories)
                if(string.Equals(category.Id,id,StringComparison.Ordinal)) return category;
            return null;
        }

        /// <summary>
        /// Trims only the argument and compares it case-insensitively under the current culture.
        /// Add, Rename and Load store trimmed names, so the stored side needs no trimming.
        /// </summary>
        public CategoryInfo FindByName(string name)
        {
            string cleanedName=(name ?? "").Trim();
            foreach(CategoryInfo category in _categories)
                if(string.Equals(category.Name,cleanedName,StringComparison.CurrentCultureIgnoreCase))
                    return category;
            return null;
        }

        public CategoryInfo Uncategorized { get { return Get(UncategorizedId); } }

        /// <summary>
        /// Position in the sorted Categories view. An unknown id returns Count, which places it
        /// after every category; with three categories it returns 3.
        /// </summary>
        public int OrderOf(string id)
        {
            List<CategoryInfo> categories=Categories;
            for(int index=0;index<categories.Count;index++)
                if(categories[index].Id==id) return index;
            return categories.Count;
        }

        /// <summary>
        /// Looks up the exact key first, then the name-only key, then the item's LegacyCategory
        /// name; the last two are rewritten to the exact key and saved quietly. An id with no
        /// category, or no record at all, falls back to Uncategorized, and item.CategoryId is
        /// updated either way, so even a read-style call can change the file.
        /// </summary>
        public CategoryInfo Resolve(AppItem item)
        {
            if(item==null) return Uncategorized;
            string id;
            string key=item.Key;
            // Still accept the older name-only key and migrate it to the exact key right away.
            string nameAlias=AppKeys.NameKey(item.Name);
            if(!_assignments.TryGetValue(key,out id))
            {
                // A hit on the name alias moves the record to the exact key and drops the alias,
                // so only one record is left for the app.
                if(_assignments.TryGetValue(nameAlias,out id) && key!=nameAlias)
                {
                    _assignments.Remove(nameAlias);
                    _assignments[key]=id;
                    SaveQuiet();
                }
                else if(!string.IsNullOrWhiteSpace(item.LegacyCategory))
                {
                    // One-time migration from engines that carried the category name
                    // along with the item.  New code stores only CategoryId thereafter.
                    CategoryInfo migrated=FindByName(item.LegacyCategory) ??
                        Add(item.LegacyCategory,DefaultColorFor(item.LegacyCategory),false);
                    id=migrated.Id;
                    _assignments[key]=id;
                    SaveQuiet();
                }
            }
            // id is still null when none of the three lookups produced a value.
            CategoryInfo category=id==null?null:Get(id);
            if(category==null) category=Uncategorized;
            item.CategoryId=category.Id;
            return category;
        }

        public void Assign(AppItem item,string categoryId)
        {
            if(item==null) return;
            SetAssignment(item,categoryId);
            Save();
        }

        /// <summary>
        /// Saves once after the whole batch, and only when at least one non-null item was assigned;
        /// an empty sequence writes nothing.
        /// </summary>
        public void AssignMany(IEnumerable<AppItem> items,string categoryId)
        {
            if(items==null) return;
            bool assigned=false;
            foreach(AppItem item in items)
            {
                if(item==null) continue;
                SetAssignment(item,categoryId);
                assigned=true;
            }
            if(assigned) Save();
        }

        private void SetAssignment(AppItem item,string categoryId)
        {
            // An unknown category id becomes uncategorized. The name-only record is always dropped
            // so a stale alias cannot linger beside the exact key.
            if(Get(categoryId)==null) categoryId=UncategorizedId;
            _assignments.Remove(AppKeys.NameKey(item.Name));
            if(categoryId==UncategorizedId) _assignments.Remove(item.Key);
            else _assignments[item.Key]=categoryId;
            item.CategoryId=categoryId;
        }

        // Name-based compatibility for older scanners.  Skip uncategorized so a previous
        // category assignment can survive when the controlled engine did not know one.
        public void AssignName(string appName,string engineId,string categoryId)
        {
            if(string.IsNullOrWhiteSpace(appName)) return;
            if(Get(categoryId)==null || categoryId==UncategorizedId) return;
            _assignments[AppKeys.For(engineId,appName)]=categoryId;
            Save();
        }

        // ── Backup sidecar (categories file next to the compressed backup) ─

        /// <summary>Sidecar path for a compressed backup file (same basename).</summary>
        public static string SidecarPath(string backupPath)
        {
            // Strips a trailing ".json" (five characters, any case) before adding the suffix:
            // "b.json" gives "b.categories.json", "b.zip" gives "b.zip.categories.json", and null
            // gives ".categories.json".
            string path = backupPath ?? "";
            if(path.EndsWith(".json",StringComparison.OrdinalIgnoreCase))
                path = path.Substring(0,path.Length-5);
            return path+SidecarSuffix;
        }

        /// <summary>
        /// Writes the sidecar for the given items' categories. Items in the built-in
        /// category ("미분류") are skipped.
        /// Returns how many entries were written; the caller deletes the file when none were.
        /// </summary>
        public int WriteSidecar(string backupPath,IEnumerable<AppItem> items)
        {
            // Calls Resolve for each item, which may migrate records and quietly save the main
            // file. Items in BuiltIn categories and items with blank names are left out. When
            // nothing qualifies it returns 0 before touching disk, so an older sidecar at that
            // path is left in place.
            List<object> entries=new List<object>();
            Dictionary<string,CategoryInfo> usedCategories=new Dictionary<string,CategoryInfo>(StringComparer.Ordinal);
            // 이름별 저장 항목 — 가져오기 폴더를 읽을 수 없을 때 단일 백업의 Programs 대체본 모양
            Dictionary<string,List<object>> savedByName=new Dictionary<string,List<object>>(StringComparer.OrdinalIgnoreCase);
            foreach(AppItem item in items)
            {
                if(item==null) continue;
                CategoryInfo category=Resolve(item);
                if(category==null || category.BuiltIn) continue;
                string name=(item.Name ?? "").Trim();
                if(name.Length==0) continue;
                // Keyed by id, so a category used by many items is listed only once in Categories.
                usedCategories[category.Id]=category;
                entries.Add(new Dictionary<string,object>
                {
                    {"Name",name},
                    {"Purpose",item.Purpose??""},
                    {"CategoryId",category.Id}
                });
                // savedByName groups names case-insensitively, so "Tool" and "tool" count as the
                // same name for the Programs map.
                List<object> savedAtName;
                if(!savedByName.TryGetValue(name,out savedAtName))
                {
                    savedAtName=new List<object>();
                    savedByName[name]=savedAtName;
                }
                savedAtName.Add(new Dictionary<string,object>
                {
                    {"Id",category.Id},{"Name",category.Name},
                    {"Color",ToHex(category.Color)}
                });
            }
            if(entries.Count==0) return 0;
            List<CategoryInfo> categories=new List<CategoryInfo>(usedCategories.Values);
            // Categories are written in their current Order so that an import can keep their
            // relative order.
            categories.Sort(delegate(CategoryInfo a,CategoryInfo b) { return a.Order.CompareTo(b.Order); });
            List<object> categoryData=new List<object>();
            foreach(CategoryInfo category in categories)
                categoryData.Add(new Dictionary<string,object>
                {
                    {"Id",category.Id},{"Name",category.Name},
                    {"Color",ToHex(category.Color)},{"Order",category.Order}
                });
            // 같은 이름으로 항목이 하나일 때만 이름별 대체본을 둔다(같은 이름이 여럿이면
            // 옮긴이를 고르기 어려우니 어느 항목에도 붙이지 않는다)
            Dictionary<string,object> byName=
                new Dictionary<string,object>(StringComparer.Ordinal);
            // With two items named "Tool" and one named "Editor", only "Editor" gets a Programs
            // record.
            foreach(KeyValuePair<string,List<object>> group in savedByName)
                if(group.Value.Count==1) byName[group.Key]=group.Value[0];
            // ExportedAtUtc is written in round-trip ("o") format; ImportSidecar does not read it.
            Dictionary<string,object> document=new Dictionary<string,object>
            {
                {"Schema",SidecarSchema},
                {"Version",SidecarVersion},
                {"ExportedAtUtc",DateTime.UtcNow.ToString("o")},
                {"Categories",categoryData},
                {"Entries",entries},
                {"Programs",byName}
            };
            string sidecarPath=SidecarPath(backupPath);
            // 저장 사본도 Save()처럼 임시 파일 거쳐서 원자적으로 바꾼다 — 도중에 전원이
            // 꺼져도 직전 사본이 그대로 남는다
            string temp=sidecarPath+".tmp";
            // Written as UTF-8 without a byte order mark. Unlike WriteFile, nothing here catches
            // exceptions, so write failures reach the caller.
            File.WriteAllText(temp,_json.Serialize(document),new System.Text.UTF8Encoding(false));
            // File.Replace requires the destination to exist, so the first write uses Move.
            if(File.Exists(sidecarPath)) File.Replace(temp,sidecarPath,null);
            else File.Move(temp,sidecarPath);
            return entries.Count;
        }

        public CategoryRestoreReport ImportSidecar(string backupPath,
            IList<RestoredProgram> restored)
        {
            // Steps: check the file, size, schema and version; collect saved category records;
            // pair restored programs with saved category ids; create or reuse only the categories
            // some unassigned program needs; then assign. Each outcome is counted in the report.
            CategoryRestoreReport report=new CategoryRestoreReport();
            string sidecarPath=SidecarPath(backupPath);
            if(!File.Exists(sidecarPath)) { report.NoInfo=true; return report; }
            // HadFile is set before the restored check, so an empty restore list still reports
            // that a sidecar exists.
            report.HadFile=true;
            if(restored==null || restored.Count==0) return report;
            // A file over 16 MiB or with a wrong Schema throws InvalidDataException, which the
            // caller has to handle.
            if(new FileInfo(sidecarPath).Length>16*1024*1024L)
                throw new InvalidDataException("분류 파일이 너무 큽니다(16MB 초과).");
            // 이 관리자가 알 수 없는 형식의 분류 파일은 읽지 않는다
            Dictionary<string,object> document=_json.Deserialize<Dictionary<string,object>>(
                File.ReadAllText(sidecarPath,System.Text.Encoding.UTF8));
            object schemaValue;
            if(document==null || !document.TryGetValue("Schema",out schemaValue) ||
                !string.Equals(Convert.ToString(schemaValue),SidecarSchema,StringComparison.Ordinal))
                throw new InvalidDataException("프로그램 분류 파일 형식이 아닙니다.");
            object versionValue;
            // A missing Version stays 1; an unparsable one leaves TryParse with 0, which is
            // treated as readable.
            int version=1;
            if(document.TryGetValue("Version",out versionValue))
                int.TryParse(Convert.ToString(versionValue),out version);
            // 더 새 형식이면 읽지 않고 알려준다
            if(version>SidecarVersion)
            {
                report.NotWritten="이 분류 파일은 더 새 판의 형식이라 읽지 않았습니다";
                return report;
            }
            // When the main file is in a newer format nothing could be saved, so the import stops
            // before changing any state in memory.
            if(NewerFormat)
            {
                report.NotWritten="분류 파일(ui_categories.json)이 더 새 판의 형식이라 바꾸지 않았습니다";
                return report;
            }

            List<Dictionary<string,object>> saved=new List<Dictionary<string,object>>();
            Dictionary<string,Dictionary<string,object>> savedById=
                new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
            object value;
            IList categoryList=document.TryGetValue("Categories",out value)
                ? value as IList : null;
            IDictionary<string,object> nameDefaults=document.TryGetValue("Programs",out value)
                ? value as IDictionary<string,object> : null;
            // Records from Categories are added before those from Programs, and AddSaved keeps the
            // first record for each id. Programs records carry no Order, so they sort last.
            if(categoryList!=null)
                foreach(object entry in categoryList)
                {
                    Dictionary<string,object> data=entry as Dictionary<string,object>;
                    if(data!=null) AddSaved(saved,savedById,data);
                }
            // 단일 백업의 Programs 대체본 — 가져오기 폴더를 읽을 수 없을 때 복구 수단.
            // 목록이 없는 구형 단일 백업도 이 자리를 이용한다.
            if(nameDefaults!=null)
                foreach(KeyValuePair<string,object> pair in nameDefaults)
                {
                    Dictionary<string,object> data=pair.Value as Dictionary<string,object>;
                    if(data!=null) AddSaved(saved,savedById,data);
                }

            // 붙일 후보를 먼저 모은다 — 어느 항목에도 붙지 않을 분류는 새로 만들지 않는다
            List<KeyValuePair<RestoredProgram,string>> pairs=
                new List<KeyValuePair<RestoredProgram,string>>();
            // An entry is paired only when FindRestored finds exactly one program with that
            // trimmed name and normalized purpose. Entries with no match or several matches are
            // dropped here without counting Ambiguous.
            IList entries=document.TryGetValue("Entries",out value) ? value as IList : null;
            if(entries!=null)
                foreach(object entry in entries)
                {
                    IDictionary<string,object> data=entry as IDictionary<string,object>;
                    if(data==null) continue;
                    string entryName=(Text(data,"Name") ?? "").Trim();
                    string entryPurpose=AppPurposes.Normalize(Text(data,"Purpose"));
                    RestoredProgram program=FindRestored(restored,entryName,entryPurpose);
                    if(program!=null) pairs.Add(new KeyValuePair<RestoredProgram,string>(program,Text(data,"CategoryId")));
                }
            else if(nameDefaults!=null)
                // 사본에 목록이 없으면(다른 판이 쓴 파일) 가져온 자리마다 이름으로 읽는다
                foreach(KeyValuePair<string,object> pair in nameDefaults)
                {
                    string entryName=(pair.Key ?? "").Trim();
                    RestoredProgram program=FindRestored(restored,entryName,null);
                    IDictionary<string,object> data=pair.Value as IDictionary<string,object>;
                    if(program==null || data==null)
                    {
                        // 가져온 자리가 여럿인데 어느 것인지 정할 수 없으면 분류를 새로 만들지 않고
                        // 그 사실만 알린다 — 옮긴이를 고른 뒤 다시 가져오면 된다
                        if(program==null && CountRestored(restored,entryName)>1) report.Ambiguous++;
                        continue;
                    }
                    pairs.Add(new KeyValuePair<RestoredProgram,string>(program,Text(data,"Id")));
                }

            Dictionary<string,CategoryInfo> byId=new Dictionary<string,CategoryInfo>(StringComparer.Ordinal);
            // One past the highest Order among non-built-in categories: with orders 0, 1 and 4 the
            // first new category gets 5.
            int nextOrder=0;
            foreach(CategoryInfo category in _categories)
                if(!category.BuiltIn) nextOrder=Math.Max(nextOrder,category.Order+1);
            List<Dictionary<string,object>> needed=new List<Dictionary<string,object>>();
            // A saved category is needed only if some pair points at its id and that program has
            // no record yet. break stops the same candidate from being added twice.
            foreach(Dictionary<string,object> candidate in saved)
                foreach(KeyValuePair<RestoredProgram,string> pair in pairs)
                    if(string.Equals(Text(candidate,"Id"),pair.Value,StringComparison.Ordinal) &&
                        !_assignments.ContainsKey(AppKeys.For(pair.Key.EngineId,pair.Key.Name)))
                    { needed.Add(candidate); break; }
            // Sorting by the saved Order makes new categories take consecutive orders in the
            // backup's relative order.
            needed.Sort(delegate(Dictionary<string,object> a,Dictionary<string,object> b)
            { return OrderOfSaved(a).CompareTo(OrderOfSaved(b)); });
            foreach(Dictionary<string,object> data in needed)
            {
                string id=Text(data,"Id");
                string name=(Text(data,"Name") ?? "").Trim();
                CategoryInfo existing=Get(id);
                // A saved id that belongs to a built-in category is skipped and not added to byId,
                // so its pairs end up counted as Missing.
                if(existing!=null && existing.BuiltIn) continue;
                // An id that does not exist here but a name that does reuses the local category,
                // so a category with the same name is not duplicated.
                if(existing==null && name.Length>0) existing=FindByName(name);
                if(existing!=null) { report.Reused++; byId[id]=existing; continue; }
                // Records with an empty name or the uncategorized display name are never created.
                if(name.Length==0 || string.Equals(name,UncategorizedName,StringComparison.Ordinal))
                    continue;
                Color color;
                if(!TryParseColor(Text(data,"Color"),out color))
                    color=Theme.CategoryAccentColor(name);
                // Keeps the saved id when it is free and is not the uncategorized id; otherwise
                // makes a new "c" plus 10 GUID hex characters, as Add does. byId stays keyed by
                // the saved id, so pairs still map to the new category.
                string newId=(!string.IsNullOrWhiteSpace(id) && Get(id)==null &&
                    !string.Equals(id,UncategorizedId,StringComparison.Ordinal))?id:
                    "c"+Guid.NewGuid().ToString("N").Substring(0,10);
                // Created directly instead of through Add so the saved id and color are kept and
                // nothing is saved per category; name clashes were already handled by FindByName
                // above.
                CategoryInfo created=new CategoryInfo { Id=newId,Name=name,Color=color,Order=nextOrder++ };
                _categories.Add(created);
                byId[id]=created;
                report.Created++;
            }

            foreach(KeyValuePair<RestoredProgram,string> pair in pairs)
            {
                RestoredProgram program=pair.Key;
                // A pair with a blank id or an id missing from byId counts as Missing. A program
                // that already has a record counts as Kept, and so does a second pair for the same
                // program.
                if(string.IsNullOrWhiteSpace(pair.Value) || !byId.TryGetValue(pair.Value,out CategoryInfo category))
                { report.Missing++; continue; }
                string appKey=AppKeys.For(program.EngineId,program.Name);
                if(_assignments.ContainsKey(appKey)) report.Kept++;
                else { _assignments[appKey]=category.Id; report.Assigned++; }
            }
            // One save at the end, which also raises Changed. An import that only reused, kept or
            // missed writes nothing.
            if(report.Assigned>0 || report.Created>0) Save();
            return report;
        }

        /// <summary>Legacy test/compatibility wrapper.</summary>
        public int ImportSidecar(string backupPath,
            IDictionary<string,string> restored,out int missing)
        {
            // Each dictionary key is a program name and each value its engine id. Purpose is null,
            // so matching uses the name only.
            List<RestoredProgram> programs=new List<RestoredProgram>();
            if(restored!=null)
                foreach(KeyValuePair<string,string> pair in restored)
                    programs.Add(new RestoredProgram { Name=pair.Key,
                        Purpose=null,EngineId=pair.Value });
            CategoryRestoreReport report=ImportSidecar(backupPath,programs);
            // Ambiguous names are added into missing because this signature has no separate count
            // for them.
            missing=report.Missing+report.Ambiguous;
            return report.Assigned;
        }

        private static void AddSaved(List<Dictionary<string,object>> saved,
            Dictionary<string,Dictionary<string,object>> byId,
            Dictionary<string,object> data)
        {
            string id=Text(data,"Id");
            // A blank id is ignored, and for a repeated id the first record wins.
            if(string.IsNullOrWhiteSpace(id) || byId.ContainsKey(id)) return;
            byId[id]=data;
            saved.Add(data);
        }

        private static int OrderOfSaved(Dictionary<string,object> data)
        {
            int order;
            // A missing or unparsable Order gives int.MaxValue, so such records sort last.
            return int.TryParse(Text(data,"Order"),out order)?order:int.MaxValue;
        }

        private static string Text(IDictionary<string,object> data,string name)
        {
            object value;
            // Returns null for a null dictionary, a missing key or a null value; any other value
            // goes through Convert.ToString, so numbers from the serializer come back as text.
            if(data==null || !data.TryGetValue(name,out value) || value==null) return null;
            return Convert.ToString(value);
        }

        private static RestoredProgram FindRestored(IList<RestoredProgram> restored,
            string name,string purpose)
        {
            RestoredProgram found=null;
            foreach(RestoredProgram item in restored)
            {
                // Names are trimmed and compared ignoring case.
                if(item==null || !string.Equals((item.Name ?? "").Trim(),name,StringComparison.OrdinalIgnoreCase)) continue;
                // The purpose filter applies only when both sides have a purpose, so a null
                // purpose on either side matches. With "Tool"/a and "Tool"/b restored, an entry
                // "Tool"/a finds only the first.
                if(purpose!=null && item.Purpose!=null &&
                    !string.Equals(AppPurposes.Normalize(item.Purpose),purpose,StringComparison.Ordinal)) continue;
                if(found!=null) return null; // ambiguous legacy input; do not guess
                found=item;
            }
            return found;
        }

        // 이름이 같은 항목 수 — 가져오기 결과 메시지에서 이름이 겹친 경우를 구분해서 적는다
        private static int CountRestored(IList<RestoredProgram> restored,string name)
        {
            int count=0;
            foreach(RestoredProgram item in restored)
                if(item!=null && string.Equals((item.Name ?? "").Trim(),name,StringComparison.OrdinalIgnoreCase))
                    count++;
            return count;
        }

        /// <summary>기록된 분류 중 지금 이름 공간에 없는 프로그램의 수 — 분류 파일이 다른 판/다른 PC에서 온 연결 상황.</summary>
        public int CountAssignmentsWithoutProgram(IEnumerable<AppItem> items)
        {
            // Counts records whose key is neither an item's exact key nor its name-only key. With
            // null items, every record is counted.
            HashSet<string> known=new HashSet<string>(StringComparer.Ordinal);
            if(items!=null)
                foreach(AppItem item in items)
                    if(item!=null)
                    {
                        known.Add(item.Key);
                        known.Add(AppKeys.NameKey(item.Name)); // 이름 전용 대체 기록
                    }
            int count=0;
            foreach(string id in _assignments.Keys)
                if(!known.Contains(id)) count++;
            return count;
        }

        /// <summary>
        /// Moves the existing assignment record after the externally visible portable name
        /// changes. The physical app folder is intentionally untouched.
        /// </summary>
        public void RenameApp(string oldName,string oldEngineId,string newName,string newEngineId)
        {
            // The exact old key is tried before the name-only key. Both old records are removed
            // and the category id moves to the new exact key. If oldKey equals newKey nothing
            // changes, even when only a name-only record exists.
            string oldKey=AppKeys.For(oldEngineId,oldName);
            string newKey=AppKeys.For(newEngineId,newName);
            string categoryId;
            if((_assignments.TryGetValue(oldKey,out categoryId) ||
                _assignments.TryGetValue(AppKeys.NameKey(oldName),out categoryId)) &&
                oldKey!=newKey)
            {
                _assignments.Remove(oldKey);
                _assignments.Remove(AppKeys.NameKey(oldName));
                _assignments[newKey]=categoryId;
                Save();
            }
        }

        public CategoryInfo Add(string name,Color color,bool save)
        {
            string cleanedName=(name ?? "").Trim();
            // The name is trimmed; a blank name or one that matches an existing name ignoring case
            // throws ArgumentException.
            if(cleanedName.Length==0) throw new ArgumentException("분류 이름을 입력해주세요.");
            if(FindByName(cleanedName)!=null) throw new ArgumentException("같은 이름의 분류가 이미 있습니다: "+cleanedName);
            // The new category goes after all non-built-in ones. save=false lets Load and Resolve
            // add several categories and write once.
            int nextOrder=0;
            foreach(CategoryInfo category in _categories)
                if(!category.BuiltIn) nextOrder=Math.Max(nextOrder,category.Order+1);
            CategoryInfo result=new CategoryInfo
            {
                Id="c"+Guid.NewGuid().ToString("N").Substring(0,10),
                Name=cleanedName,Color=color,Order=nextOrder
            };
            _categories.Add(result);
            if(save) Save();
            return result;
        }

        public CategoryInfo Add(string name,Color color) { return Add(name,color,true); }

        public void Rename(string id,string name)
        {
            CategoryInfo category=Get(id);
            string cleanedName=(name ?? "").Trim();
            // An unknown id returns silently before validation, so a blank name for an unknown id
            // does not throw. Renaming to a different case of the same name passes, because the
            // duplicate found is the category itself.
            if(category==null) return;
            if(cleanedName.Length==0)
                throw new ArgumentException("분류 이름을 입력해주세요.");
            CategoryInfo duplicate=FindByName(cleanedName);
            if(duplicate!=null && duplicate.Id!=id)
                throw new ArgumentException("같은 이름의 분류가 이미 있습니다: "+cleanedName);
            // Existing app assignments deliberately keep pointing at the same category id.
            category.Name=cleanedName;
            Save();
        }

        public void SetColor(string id,Color color)
        {
            CategoryInfo category=Get(id);
            if(category==null) return;
            // Alpha is dropped so that memory matches what ToHex writes.
            category.Color=Color.FromArgb(color.R,color.G,color.B);
            Save();
        }

        /// <summary>
        /// Works on the sorted list with built-in categories removed. An unknown id or a target
        /// outside the list leaves everything unchanged.
        /// </summary>
        public void Move(string id,int delta)
        {
            List<CategoryInfo> list=Categories;
            list.RemoveAll(delegate(CategoryInfo category) { return category.BuiltIn; });
            int index=list.FindIndex(delegate(CategoryInfo category) { return category.Id==id; });
            int target=index+delta;
            if(index<0 || target<0 || target>=list.Count) return;
            CategoryInfo moved=list[index];
            list.RemoveAt(index);
            list.Insert(target,moved);
            // Renumbers from zero, which also closes gaps: A=0, B=2, C=5 followed by Move(C, -1)
            // gives A=0, C=1, B=2.
            for(int current=0;current<list.Count;current++) list[current].Order=current;
            Save();
        }

        // 분류 정렬: 영문 → 한글 → 기호/숫자/기타 순으로 이름을 정렬해 순서를 고쳐 저장한다.
        // 적용할 변경이 있으면 true (이미 그 순서면 저장하지 않는다).
        public bool SortByName()
        {
            List<CategoryInfo> list=Categories;
            list.RemoveAll(delegate(CategoryInfo category) { return category.BuiltIn; });
            List<KeyValuePair<int,CategoryInfo>> decorated=new List<KeyValuePair<int,CategoryInfo>>();
            for(int index=0;index<list.Count;index++) decorated.Add(new KeyValuePair<int,CategoryInfo>(index,list[index]));
            // List.Sort is not stable, so the original index breaks ties and keeps equal names in
            // their current order.
            decorated.Sort(delegate(KeyValuePair<int,CategoryInfo> a,KeyValuePair<int,CategoryInfo> b)
            {
                int result=CompareNamesForSort(a.Value.Name,b.Value.Name);
                return result!=0?result:a.Key.CompareTo(b.Key);
            });
            bool changed=false;
            for(int index=0;index<decorated.Count;index++)
                if(decorated[index].Key!=index) { changed=true; break; }
            // When the order would not change, nothing is renumbered or saved, so any gaps in
            // Order remain.
            if(!changed) return false;
            for(int index=0;index<decorated.Count;index++) decorated[index].Value.Order=index;
            Save();
            return true;
        }

        // 정렬 순서 계산 — 0: 영문, 1: 한글(완성형 가나다·자모), 2: 기호/숫자/기타
        internal static int NameSortGroup(string name)
        {
            // Groups by the first character after trimming. An empty name, digits, symbols and
            // non-ASCII Latin letters fall in group 2.
            string value=(name ?? "").Trim();
            if(value.Length==0) return 2;
            char first=value[0];
            if((first>='A' && first<='Z') || (first>='a' && first<='z')) return 0;
            // The ranges are Hangul Compatibility Jamo, precomposed Hangul syllables and Hangul
            // Jamo.
            if((first>='\u3130' && first<='\u318F') || (first>='\uAC00' && first<='\uD7A3') ||
                (first>='\u1100' && first<='\u11FF')) return 1;
            return 2;
        }

        internal static int CompareNamesForSort(string left,string right)
        {
            // The group decides first, so "Zip" comes before a Hangul name, which comes before
            // "7zip". Within a group the order is by case-insensitive ordinal code point.
            int groupComparison=NameSortGroup(left).CompareTo(NameSortGroup(right));
            if(groupComparison!=0) return groupComparison;
            // 케이스 무시 — 영문 안에서 대소문자는 나란히 온다 (Ghost, Google, google)
            return string.Compare((left ?? "").Trim(),(right ?? "").Trim(),StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>지금 보이는(업데이트/숨김 제외) 항목 중 이 분류에 속한 개수</summary>
        public int CountAssigned(string id,IEnumerable<AppItem> items)
        {
            // Resolve runs for each active item and may migrate records and save quietly; items
            // must not be null.
            int count=0;
            foreach(AppItem item in items)
                if(!item.IsInactive && Resolve(item).Id==id) count++;
            return count;
        }

        /// <summary>
        /// 지워진 분류를 가리키는 항목의 연결 기록을 정리해 미분류로 돌린다. 지운 분류를
        /// 가리키지 않는 기록은 그대로 둔다. 정리했으면 true.
        /// </summary>
        public bool ReleaseMissingCategory(AppItem item)
        {
            // Checks both the exact key and the name-only key and removes only those that point at
            // an id with no category. Nothing is saved here, so the caller must call Save to
            // persist the release.
            if(item==null) return false;
            bool released=false;
            foreach(string key in new[]{item.Key,AppKeys.NameKey(item.Name)})
            {
                string id;
                if(_assignments.TryGetValue(key,out id) && Get(id)==null)
                {
                    _assignments.Remove(key);
                    released=true;
                }
            }
            if(released) item.CategoryId=UncategorizedId;
            return released;
        }

        public void Delete(string id,string replacementId,IEnumerable<AppItem> items)
        {
            // Unknown or BuiltIn ids are ignored. A missing replacement, or one equal to the
            // deleted id, falls back to uncategorized.
            CategoryInfo category=Get(id);
            if(category==null || category.BuiltIn) return;
            if(Get(replacementId)==null || replacementId==id) replacementId=UncategorizedId;
            // 숨긴 항목의 연결 기록은 옮기지 않고 그대로 둔다
            HashSet<string> held=new HashSet<string>(StringComparer.Ordinal);
            // First pass: the exact and name-only keys of inactive items are held. Active items
            // that resolve to the deleted category are moved now, while Get(id) can still find it.
            foreach(AppItem item in items)
                if(item.IsInactive) { held.Add(item.Key);held.Add(AppKeys.NameKey(item.Name)); }
                else if(Resolve(item).Id!=id) continue;
                else
                {
                    if(replacementId==UncategorizedId) _assignments.Remove(item.Key);
                    else _assignments[item.Key]=replacementId;
                    item.CategoryId=replacementId;
                }
            // 목록에 없는 항목이나 이름 전용 기록도 같은 분류를 가리키면 옮긴다 —
            // 숨긴 항목의 기록은 건너뛴다
            List<string> stale=new List<string>();
            // Matches are collected first because changing the dictionary while enumerating it
            // throws. This pass covers name-only records and apps not in the list, but skips held
            // keys.
            foreach(KeyValuePair<string,string> pair in _assignments)
                if(pair.Value==id && !held.Contains(pair.Key)) stale.Add(pair.Key);
            foreach(string key in stale)
            {
                if(replacementId==UncategorizedId) _assignments.Remove(key);
                else _assignments[key]=replacementId;
            }
            // Removed only after both passes. Records held for inactive items still point at the
            // old id, so Resolve shows them as uncategorized until ReleaseMissingCategory clears
            // them.
            _categories.Remove(category);
            Save();
        }

        private void Load()
        {
            // Only the constructor calls Load, so these fields start empty and are filled once
            // from the file.
            _categories.Clear();
            _assignments.Clear();
            _loadedFromFile=false;
            try
            {
                if(File.Exists(_filePath))
                {
                    Dictionary<string,object> root=_json.Deserialize<Dictionary<string,object>>(
                        ReadWithRetry(_filePath));
                    object versionValue;
                    int version;
                    // A Version above 1 sets NewerFormat, after which WriteFile and ImportSidecar
                    // refuse to write.
                    if(root!=null && root.TryGetValue("Version",out versionValue) &&
                        int.TryParse(Convert.ToString(versionValue),out version) && version>1)
                        NewerFormat=true;
                    object value;
                    if(root!=null && root.TryGetValue("Categories",out value) && value is IList)
                        foreach(object entry in (IList)value)
                        {
                            IDictionary<string,object> data=entry as IDictionary<string,object>;
                            if(data==null) continue;
                            string id=ConfigValue.String(data,"Id").Trim();
                            string name=ConfigValue.String(data,"Name").Trim();
                            // Entries with a blank id or name are skipped, and for a repeated id
                            // the first one wins.
                            if(id.Length==0 || name.Length==0 || Get(id)!=null) continue;
                            Color color;
                            if(!TryParseColor(ConfigValue.String(data,"Color"),out color))
                                color=Theme.CategoryAccentColor(name);
                            int order;
                            // A missing or unparsable Order leaves order at 0.
                            int.TryParse(ConfigValue.String(data,"Order"),out order);
                            _categories.Add(new CategoryInfo { Id=id,Name=name,
                                Color=color,Order=order });
                        }
                    if(root!=null && root.TryGetValue("Assignments",out value) &&
                        value is IDictionary<string,object>)
                        foreach(KeyValuePair<string,object> pair in
                            (IDictionary<string,object>)value)
                        {
                            string categoryId=Convert.ToString(pair.Value);
                            // Records with a blank key or value are dropped. Values are not
                            // checked against the category list; an unknown id later resolves to
                            // uncategorized.
                            if(!string.IsNullOrWhiteSpace(pair.Key) &&
                                !string.IsNullOrWhiteSpace(categoryId))
                                _assignments[pair.Key]=categoryId;
                        }
                    _loadedFromFile=true;
                }
            }
            catch(Exception exception)
            {
                AppDiagnostics.LogException("CategoryStore.Load",exception);
                _categories.Clear();
                _assignments.Clear();
                // Separates an unreadable or corrupt file (true) from a missing file (false). An
                // unreadable file is copied aside on the next write.
                LoadFailed=File.Exists(_filePath);
            }
            // Added when the file did not list the uncategorized entry, with Order int.MaxValue so
            // it sorts after every user category.
            if(Get(UncategorizedId)==null)
                _categories.Add(new CategoryInfo
                {
                    Id=UncategorizedId,Name=UncategorizedName,
                    Color=UncategorizedColor,Order=int.MaxValue
                });
            if(!_withProgramDefaults) return;
            // 파일을 읽지 못했으면 기본 분류만 채우고 저장하지 않는다 —
            // 읽은 경우에는 삭제한 분류나 옮긴 순서를 되살리지 않도록 그대로 쓴다
            if(!_loadedFromFile && LoadFailed)
            {
                // Defaults are seeded in memory only; no save happens here, so the unreadable file
                // stays until the next WriteFile copies it aside.
                for(int index=0;index<BuiltInDefaultNames.Length;index++)
                    if(FindByName(BuiltInDefaultNames[index])==null)
                        Add(BuiltInDefaultNames[index],BuiltInDefaultColors[index],false);
                return;
            }
            // Reached when there was no file, or when reading failed and the file had disappeared
            // by then. Legacy colors are added before the defaults, so a legacy entry with a
            // default name keeps its legacy color. SaveQuiet then creates the file.
            if(!_loadedFromFile)
            {
                // One-shot migration from the older color preference file.
                Dictionary<string,string> legacyColors=LoadLegacyColors();
                foreach(KeyValuePair<string,string> pair in legacyColors)
                    if(FindByName(pair.Key)==null && TryParseColor(pair.Value,out Color color))
                        Add(pair.Key,color,false);
                string[] defaultNames={"유틸리티","인터넷","멀티미디어","문서","개발","시스템"};
                Color[] defaultColors={
                    Color.FromArgb( 83,156,132),
                    Color.FromArgb( 45,181,190),
                    Color.FromArgb(151,106,214),
                    Color.FromArgb( 88,166, 97),
                    Color.FromArgb(222,153, 50),
                    Color.FromArgb( 74,132,202)
                };
                for(int index=0;index<defaultNames.Length;index++)
                    if(FindByName(defaultNames[index])==null)
                        Add(defaultNames[index],defaultColors[index],false);
                SaveQuiet();
            }
        }

        private Dictionary<string,string> LoadLegacyColors()
        {
            // Keys are trimmed and compared ignoring case; a later key that trims to the same text
            // overwrites an earlier one. Any read or parse error returns an empty map.
            Dictionary<string,string> colors=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if(File.Exists(_legacyColorPath))
                {
                    Dictionary<string,string> data=_json.Deserialize<Dictionary<string,string>>(
                        File.ReadAllText(_legacyColorPath,System.Text.Encoding.UTF8));
                    if(data!=null)
                        foreach(KeyValuePair<string,string> pair in data)
                            colors[pair.Key.Trim()]=pair.Value;
                }
            }
            catch { }
            return colors;
        }

        /// <summary>
        /// Writes without raising Changed; used for the automatic migrations in Resolve and Load.
        /// </summary>
        private void SaveQuiet() { WriteFile(); }

        public void Save()
        {
            // Changed is raised even when the write failed; check LastSaveFailed to find out.
            WriteFile();
            EventHandler handler=Changed;
            if(handler!=null) handler(this,EventArgs.Empty);
        }

        // 파일이 있지만 읽을 수 없었다(다른 도구가 잠시 열고 있거나 잠겨 있음).
        // 한 번 보관한 뒤 그때부터 갱신한다
        public bool LoadFailed { get; private set; }
        /// <summary>파일이 이 판보다 새 형식이라 그대로 둔다 — 이 상태에서는 쓰지 않는다</summary>
        public bool NewerFormat { get; private set; }

        /// <summary>다른 도구가 잠시 쓰는 동안 읽지 못하는 경우를 세 번까지 다시 잡는다</summary>
        private static string ReadWithRetry(string path)
        {
            // Four attempts in total (the first plus three retries), 150 ms apart. Only
            // IOException is retried; other exceptions propagate at once, and the fourth
            // IOException is rethrown.
            for(int attempt=1; ;attempt++)
                try { return File.ReadAllText(path,System.Text.Encoding.UTF8); }
                catch(IOException)
                {
                    if(attempt>=4) throw;
                    System.Threading.Thread.Sleep(150);
                }
        }

        private void WriteFile()
        {
            // Refusing here leaves a file with a newer format untouched; every Save and SaveQuiet
            // ends at this point.
            if(NewerFormat)
            {
                LastSaveFailed=true;
                AppDiagnostics.Log("CategoryStore.Save: ui_categories.json is of a newer version - "+
                    "not written");
                return;
            }
            if(LoadFailed)
            {
                // 읽지 못했던 분류 파일은 한 번 보관한 뒤 갱신한다 — 보관 없이 쓰면
                // 그 파일에 있던 분류 기록을 잃은 채 덮인다
                try
                {
                    // The copy's name is the file name plus ".damaged-" and a local timestamp to
                    // the second. If that name already exists the copy is skipped, but the flag is
                    // still cleared.
                    string kept=_filePath+".damaged-"+DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    if(File.Exists(_filePath) && !File.Exists(kept))
                        File.Copy(_filePath,kept);
                    LoadFailed=false;
                }
                catch(Exception exception)
                {
                    LastSaveFailed=true;
                    AppDiagnostics.LogException("CategoryStore.KeepDamaged",exception);
                    // When the copy fails, the write is abandoned so the unreadable file is not
                    // overwritten; LoadFailed stays true and the next save tries again.
                    return;
                }
            }
            try
            {
                List<object> categories=new List<object>();
                // Categories are written in their sorted order. Built-in categories get Order 9999
                // instead of int.MaxValue.
                foreach(CategoryInfo category in Categories)
                    categories.Add(new Dictionary<string,object>
                    {
                        {"Id",category.Id},{"Name",category.Name},
                        {"Color",ToHex(category.Color)},{"Order",category.BuiltIn?9999:category.Order}
                    });
                Dictionary<string,object> root=new Dictionary<string,object>
                {
                    {"Version",1},
                    {"Categories",categories},
                    {"Assignments",new Dictionary<string,string>(_assignments)}
                };
                string directory=Path.GetDirectoryName(_filePath);
                // GetDirectoryName is empty for a bare file name; then the relative directory is
                // used as is.
                if(!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                string temporaryPath=_filePath+".tmp";
                File.WriteAllText(temporaryPath,_json.Serialize(root),
                    new System.Text.UTF8Encoding(false));
                // File.Replace requires the destination to exist, so the first write moves the
                // temporary file into place.
                if(File.Exists(_filePath)) File.Replace(temporaryPath,_filePath,null);
                else File.Move(temporaryPath,_filePath);
                LastSaveFailed=false;
            }
            catch(Exception exception) { LastSaveFailed=true;
                // 저장 실패는 로그에 남긴다
                AppDiagnostics.LogException("CategoryStore.Save",exception); }
        }

        // 분류 관리 페이지가 다룰 분류(가상 "미분류"도 포함)의 기본 색.
        // 같은 이름의 기본 분류가 있으면 그 색을 그대로 쓴다 — 같은 이름이 항상
        // 같은 색으로 보인다.
        public Color DefaultColorOf(CategoryInfo info)
        {
            // Null gives the first palette color and BuiltIn gives UncategorizedColor. A name
            // equal to a default name, ignoring case, gives the paired default color.
            if(info==null) return Theme.CategoryPalette[0];
            if(info.BuiltIn) return UncategorizedColor;
            string name=(info.Name ?? "").Trim();
            for(int index=0;index<BuiltInDefaultNames.Length;index++)
                if(BuiltInDefaultNames[index].Equals(name,StringComparison.OrdinalIgnoreCase))
                    return BuiltInDefaultColors[index];
            // 본 적 없는 이름은 목록 자리가 아니라 이름으로 정한다
            Color fromName=Theme.CategoryAccentColor(name);
            // Only a color other than this fixed value from Theme.CategoryAccentColor is accepted;
            // otherwise the name hash picks the color.
            if(fromName.ToArgb()!=Color.FromArgb(120,132,146).ToArgb()) return fromName;
            // 테마가 기본 회색을 돌려주면 이름의 해시로 색표에서 고른다
            int hash=17;
            string lower=name.ToLowerInvariant();
            // For "ab": 17*31+97 = 624, then 624*31+98 = 19442, and the index is 19442 modulo the
            // palette length. Masking with int.MaxValue clears the sign bit, so a hash that has
            // wrapped negative still gives an index of zero or more.
            foreach(char ch in lower) hash=hash*31+ch;
            return Theme.CategoryPalette[(hash & int.MaxValue)%Theme.CategoryPalette.Length];
        }

        private Color DefaultColorFor(string name)
        {
            // 본 적 없는 이름의 새 분류도 먼저 이름으로 색을 정한다
            Color fromName=Theme.CategoryAccentColor(name);
            if(fromName.ToArgb()!=Color.FromArgb(120,132,146).ToArgb()) return fromName;
            // The fallback picks by the current category count, so categories created one after
            // another cycle through the palette.
            return Theme.CategoryPalette[_categories.Count % Theme.CategoryPalette.Length];
        }

        /// <summary>
        /// Uppercase "#RRGGBB" with alpha dropped: FromArgb(83,156,132) gives "#539C84".
        /// </summary>
        public static string ToHex(Color color) { return "#"+color.R.ToString("X2")+color.G.ToString("X2")+color.B.ToString("X2"); }

        /// <summary>
        /// Accepts an optional leading '#' followed by exactly six hex digits; anything else
        /// returns false with Color.Empty. "#539C84" parses to 0x539C84, giving R=0x53, G=0x9C,
        /// B=0x84, and a three-digit form fails the length check.
        /// </summary>
        public static bool TryParseColor(string text,out Color color)
        {
            color=Color.Empty;
            string value=(text ?? "").Trim();
            if(value.StartsWith("#")) value=value.Substring(1);
            if(value.Length!=6) return false;
            int rgb;
            if(!int.TryParse(value,NumberStyles.HexNumber,null,out rgb)) return false;
            color=Color.FromArgb((rgb>>16)&255,(rgb>>8)&255,rgb&255);
            return true;
        }
    }
}
