/*
 * Data classes that carry a website-analysis result, and the requests for it, between the engine
 * and the helper's screens. Each From method reads a string-keyed dictionary through EngineData,
 * giving a default for every missing key. Nested lists and dictionaries are flattened into lists,
 * child objects or display strings. WebsiteHelperAnalysis.From builds its candidates through
 * WebsiteHelperCandidate.From. The computed properties only turn stored codes into Korean labels
 * and never change any field, so reading them in any order gives the same text.
 */
using System.Collections.Generic;
using PortableManager.App.Engine;
using System.Linq;
namespace PortableManager.App.Infrastructure {
 /// <summary>
 /// One link or button found on the page, with the engine's classification codes. Every string
 /// field starts empty, so the label properties can test Length directly even on an object that
 /// From has not filled.
 /// </summary>
 internal sealed class WebsiteHelperCandidate {
  public int Index;public string Href="";public string Host="";public string Text="";public string FileName="";public string FileNameSource="";public string Kind="";public string KindLabel="";public string Format="";public string Architecture="";public string Channel="";public string Role="";public string Variant="";public string Origin="";public string Version="";public string VersionSource="";public string FileVersion="";public string VersionContext="";public readonly List<string> Blockers=new List<string>();public readonly List<string> Conflicts=new List<string>();public readonly List<string> VersionNotes=new List<string>();public string Unreadable="";public string Language="";public string SourceForgeProject="";public bool Older;public bool Recommended;public int Score;public string FileStatus="";public bool LeadsToPage;
  public string Via="";public string ProductMatch="";public string Edition="";public string OldSystem="";public string KindSource="";public string Checked="";public string Evidence="";public int PositionCount;public bool SharedName;public string OwnProduct="";public string LinkKind="";public string ClickValue="";public string SavedRule="";public string PageSource="";public string SiblingDoubt="";public bool ImageAd;public bool InScript;
  /// <summary>
  /// IsFile counts any non-empty Format as a file. IsClick depends only on LinkKind being exactly
  /// "Click".
  /// </summary>
  public bool IsClick{get{return LinkKind=="Click";}}public bool IsFile{get{return Format.Length>0;}}public bool IsChoice{get{
    // A confirmed file, or a link that leads to another page, is always offered as a choice. The
    // remaining case below needs all four conditions at once.
    if(IsFile||LeadsToPage)return true;
    // 파일로 확인된 받기, 또는 마련된 정보를 뜻하는 이름이 있어 사람이 파일을 지정한 단추
    bool named=(ProductMatch.Length>0&&ProductMatch!="None")||(SharedName&&OwnProduct.Length>0);
    // An unknown-status main button qualifies only when it is named and found on the page itself
    // or the same site. ProductMatch "None" does not count as named, and SharedName without an
    // OwnProduct does not either. IsProgramFile accepts only main-role ZIP, 7Z, RAR or EXE; for
    // example, an MSI main file is false.
    return FileStatus=="Unknown"&&Role=="Main"&&named&&(Origin=="Page"||Origin=="SameSite");}}public bool IsProgramFile{get{return
     Role=="Main"&&(Format=="ZIP"||Format=="7Z"||Format=="RAR"||Format=="EXE");}}

  /// <summary>
  /// The first matching rule wins, so the order of the checks decides the label. Ad and third-party
  /// origins override everything, even a real file.
  /// </summary>
  public string Judgement{get{
   if(Origin=="Ad")return "광고";if(Origin=="ThirdParty")return "다운로드 포털";
   // A link that leads to a page is judged before click handling. A click without a file name is
   // then sorted as older, accessory or plain download button, in that order.
   if(LeadsToPage)return Channel=="Stable"?"중간 페이지":"중간 페이지 · "+ChannelLabel;if(IsClick&&!IsFile){
   // A link that is neither a click nor a file is shown as needing a check only when IsChoice
   // holds. Otherwise it is marked as not a file.
   if(Older)return "구판 버튼";if(Role!="Main")return "부속 버튼";return "다운로드 버튼";}if(!IsFile)return IsChoice?"확인 필요(파일 이름 없음)":"파일 아님";
   // Only non-main roles listed here get their own label. "Main" and any unlisted role fall
   // through to the checks below. For example, a Hash file with Older set still reads "해시 파일"
   // because the role check comes first.
   switch(Role){case "Hash":return "해시 파일";case "Signature":return "서명 파일";case "Language":return "언어 파일";case "Plugin":return "플러그인 / 부속";case "Source":return "소스 코드";case "Debug":return "디버그";case "SDK":return "구성 요소(SDK/DLL)";case "Docs":return "문서";case "OtherPlatform":return "다른 운영체제";case "Sample":return "샘플 / 시험용";case "Dependency":return "다른 구성 요소";case "Info":return "파일 정보 페이지(파일 아님)";}
   // An edition label appears only when the candidate is not recommended, so a recommended edition
   // falls through to the later rules.
   if(OldSystem.Length>0)return "옛 운영체제용";if(Older)return "구판";if(SourceForgeProject.Length>0)return "SourceForge 출처 권장";if(Edition.Length>0&&!Recommended)return "특수판 / 에디션";
   if(Kind=="Installer"||Kind=="Msi")return "설치판";if(Kind=="Paf")return "PortableApps 설치 패키지";
   // A non-Stable channel is checked before Recommended, so a recommended beta reads "베타", not
   // "권장".
   if(Channel!="Stable")return ChannelLabel;if(Recommended)return Kind=="Portable"?"권장 · 휴대용":"권장";if(Variant=="CLI")return "명령줄 판";
   // The last steps separate a missing version source or conflicting versions from the plain
   // "needs checking" fallback.
   if(Origin=="OtherSite")return "다른 사이트";if(VersionSource=="None")return "버전 확인 필요";if(Conflicts.Count>0)return "버전 확인 필요";return "확인 필요";}}
  /// <summary>
  /// Unlisted channel codes are shown as they are.
  /// </summary>
  public string ChannelLabel{get{switch(Channel){case "Stable":return "안정판";case "Beta":return "베타";case "Alpha":return "알파";case "RC":return "RC";case "Canary":return "Canary";case "Nightly":return "개발판(nightly)";case "Preview":return "미리보기";default:return Channel;}}}
  /// <summary>
  /// A null or unlisted architecture, including empty, reads as "구분 없음".
  /// </summary>
  public string ArchitectureLabel{get{switch(Architecture??""){case "x64":return "64비트";case "x86":return "32비트";case "Arm64":return "ARM64";case "Arm":return "ARM";case "Multi":return "32/64비트 겸용";default:return "구분 없음";}}}
  public string VersionSourceLabel{get{return WebsiteHelperPreview.SourceLabel(VersionSource);}}
  /// <summary>
  /// Builds the version text shown for a candidate from the version, its source label and any
  /// conflicting versions.
  /// </summary>
  public string VersionLabel{get{
   // With no version, the unreadable raw format is shown if the engine supplied one. Otherwise it
   // shows "not found".
   if(Version.Length==0)return Unreadable.Length>0?"읽을 수 없는 형식("+Unreadable+")":"찾지 못함";
   // 다운로드 파일명의 버전은 그 자체로 말하는 근거라서 따로 꼬리표를 붙이지 않는다.
   bool pageClaim=VersionSource=="Row"||VersionSource=="Heading"||VersionSource=="Title"||VersionSource=="Own"||VersionSource=="Item"||VersionSource=="History";
   // Example: Version "1.2.3" with VersionSource "Row" gives "1.2.3 · <row label> (페이지 표시)". With
   // a file-name source, no tag is added.
   string text=Version+" · "+VersionSourceLabel+(pageClaim?" (페이지 표시)":"");
   // Conflicts already hold "version (source)" strings from From. They are appended
   // comma-separated after "다른 버전".
   if(Conflicts.Count>0)text+=" · 다른 버전 "+string.Join(", ",Conflicts.ToArray());return text;}}

  /// <summary>
  /// A null dictionary returns a blank candidate. Missing keys fall back to Channel "Stable", Role
  /// "Main", VersionSource "None", Index -1 and PositionCount 1.
  /// </summary>
  public static WebsiteHelperCandidate From(IDictionary<string,object> d){var c=new WebsiteHelperCandidate();if(d==null)return c;
   c.Index=EngineData.Int32(d,"Index",-1);c.Href=EngineData.String(d,"Href","");c.Host=EngineData.String(d,"Host","");c.Text=EngineData.String(d,"Text","");c.FileName=EngineData.String(d,"FileName","");c.FileNameSource=EngineData.String(d,"FileNameSource","");c.Kind=EngineData.String(d,"Kind","");c.KindLabel=EngineData.String(d,"KindLabel","");c.Format=EngineData.String(d,"Format","");c.Architecture=EngineData.String(d,"Architecture","");c.Channel=EngineData.String(d,"Channel","Stable");c.Role=EngineData.String(d,"Role","Main");c.Variant=EngineData.String(d,"Variant","");c.Origin=EngineData.String(d,"Origin","");c.Version=EngineData.String(d,"Version","");c.VersionSource=EngineData.String(d,"VersionSource","None");c.FileVersion=EngineData.String(d,"FileVersion","");c.VersionContext=EngineData.String(d,"VersionContext","");WebsiteHelperPreview.AddStrings(c.Blockers,EngineData.List(d,"Blockers"));
   WebsiteHelperPreview.AddStrings(c.VersionNotes,EngineData.List(d,"VersionNotes"));
   // Each conflict entry becomes "version (source label)". Entries that are not dictionaries are
   // skipped.
   var conflicts=EngineData.List(d,"Conflicts");if(conflicts!=null)foreach(var item in conflicts){var e=item as IDictionary<string,object>;if(e!=null)c.Conflicts.Add(EngineData.String(e,"Version","")+" ("+WebsiteHelperPreview.SourceLabel(EngineData.String(e,"Where",""))+")");}
   c.Unreadable=EngineData.String(d,"Unreadable","");c.Language=EngineData.String(d,"Language","");c.SourceForgeProject=EngineData.String(d,"SourceForgeProject","");
   c.Older=EngineData.Boolean(d,"Older",false);c.Recommended=EngineData.Boolean(d,"Recommended",false);c.Score=EngineData.Int32(d,"Score",0);c.FileStatus=EngineData.String(d,"FileStatus","");c.LeadsToPage=EngineData.Boolean(d,"LeadsToPage",false);c.Via=EngineData.String(d,"Via","");c.ProductMatch=EngineData.String(d,"ProductMatch","");c.Edition=EngineData.String(d,"Edition","");c.OldSystem=EngineData.String(d,"OldSystem","");c.KindSource=EngineData.String(d,"KindSource","");c.Checked=EngineData.String(d,"Checked","");c.Evidence=EngineData.String(d,"Evidence","");
   c.PositionCount=EngineData.Int32(d,"PositionCount",1);c.SharedName=EngineData.Boolean(d,"SharedName",false);c.OwnProduct=EngineData.String(d,"OwnProduct","");c.LinkKind=EngineData.String(d,"LinkKind","");c.ClickValue=EngineData.String(d,"ClickValue","");c.SavedRule=EngineData.String(d,"SavedRule","");c.PageSource=EngineData.String(d,"PageSource","");c.SiblingDoubt=EngineData.String(d,"SiblingDoubt","");c.ImageAd=EngineData.Boolean(d,"ImageAd",false);c.InScript=EngineData.Boolean(d,"InScript",false);return c;}
 }
 /// <summary>
 /// The whole analysis of one page: page identity, provider details, the candidate list, request
 /// counters and the version-page result.
 /// </summary>
 internal sealed class WebsiteHelperAnalysis {
  public string PageUrl="";public string EffectivePageUrl="";public string PageHost="";public string Kind="Page";public string GitHubRepo="";public string Title="";public string ProductName="";public int FileCount;public int CandidateCount;public readonly List<WebsiteHelperCandidate> Candidates=new List<WebsiteHelperCandidate>();public readonly List<string> Issues=new List<string>();public readonly List<string> Notes=new List<string>();public readonly List<string> FollowedPages=new List<string>();
  public string SourceForgeProject="";public string NameCheckKind="";public string NameSuggested="";public string NameMessage="";public string ProviderKind="";public string ProviderRepo="";public string ProviderProject="";public string ProviderReason="";public string ProviderDefaultFile="";public string Limits="";public int Requests;public int Ms;
  public readonly List<string> LimitsReached=new List<string>();public string Renderer="";public string PlainText="";public long Bytes;public int LinkChecks;public bool Rendered;
  public string HttpNotice="";
  public string HttpsCheck="";
  public WebsiteHelperVersionPage VersionPage;public bool VersionPageRendered;public string VersionPageFrom="";public string VersionPageUrlUsed="";public string VersionPageError="";
  // 시작 받기 페이지에서 찾은 목록 항목들
  public string StartHref="";public readonly List<WebsiteHelperEntryPoint> EntryPoints=new List<WebsiteHelperEntryPoint>();
  public string GitHubTag="";public readonly List<WebsiteHelperGitHubNote> GitHubNotes=new List<WebsiteHelperGitHubNote>();public string GitHubSuggestedAsset="";public string GitHubSuggestedVersionSource="";
  // 이 도우미 실행에서 버전으로 받은 범위와, 그 범위가 어디서 왔는지
  public string VersionRange="";public string VersionRangeFrom="";
  /// <summary>
  /// Both checks need the Kind to match case-insensitively and the repository or project name to be
  /// non-empty. IsProviderPage is true when either holds.
  /// </summary>
  public bool IsGitHub{get{return string.Equals(Kind,"GitHub",System.StringComparison.OrdinalIgnoreCase)&&GitHubRepo.Length>0;}}
  public bool IsSourceForge{get{return string.Equals(Kind,"SourceForge",System.StringComparison.OrdinalIgnoreCase)&&SourceForgeProject.Length>0;}}
  public bool IsProviderPage{get{return IsGitHub||IsSourceForge;}}
  /// <summary>
  /// A null dictionary gives an object with the field initializers only, with Kind "Page".
  /// </summary>
  public static WebsiteHelperAnalysis From(IDictionary<string,object> d){var a=new WebsiteHelperAnalysis();if(d==null)return a;
   a.PageUrl=EngineData.String(d,"PageUrl","");a.EffectivePageUrl=EngineData.String(d,"EffectivePageUrl","");a.PageHost=EngineData.String(d,"PageHost","");a.Kind=EngineData.String(d,"Kind","Page");a.GitHubRepo=EngineData.String(d,"GitHubRepo","");a.Title=EngineData.String(d,"Title","");a.ProductName=EngineData.String(d,"ProductName","");a.FileCount=EngineData.Int32(d,"FileCount",0);a.CandidateCount=EngineData.Int32(d,"CandidateCount",0);a.Requests=EngineData.Int32(d,"Requests",0);a.Ms=EngineData.Int32(d,"Ms",0);a.SourceForgeProject=EngineData.String(d,"SourceForgeProject","");
   a.Bytes=EngineData.Int64(d,"Bytes",0);a.LinkChecks=EngineData.Int32(d,"LinkChecks",0);a.Limits=EngineData.String(d,"Limits","");WebsiteHelperPreview.AddStrings(a.LimitsReached,EngineData.List(d,"LimitsReached"));a.Rendered=EngineData.Boolean(d,"Rendered",false);
   a.Renderer=EngineData.String(d,"Renderer","");a.PlainText=EngineData.String(d,"PlainText","");a.HttpNotice=EngineData.String(d,"HttpNotice","");a.HttpsCheck=EngineData.String(d,"HttpsCheck","");
   // VersionPage stays null when the engine sent no dictionary for it, so readers must check it
   // before use.
   var vp=EngineData.Dictionary(d,"VersionPage");if(vp!=null)a.VersionPage=WebsiteHelperVersionPage.From(vp);a.VersionPageFrom=EngineData.String(d,"VersionPageFrom","");a.VersionPageUrlUsed=EngineData.String(d,"VersionPageUrlUsed","");a.VersionPageError=EngineData.String(d,"VersionPageError","");a.VersionPageRendered=EngineData.Boolean(d,"VersionPageRendered",false);
   a.StartHref=EngineData.String(d,"StartHref","");
   // Non-dictionary entries are skipped, and entry points with an empty Url are dropped.
   var entries=EngineData.List(d,"EntryPoints");if(entries!=null)foreach(var item in entries){var e=item as IDictionary<string,object>;if(e==null)continue;
     var ep=new WebsiteHelperEntryPoint{Kind=EngineData.String(e,"Kind",""),Url=EngineData.String(e,"Url",""),Text=EngineData.String(e,"Text","")};if(ep.Url.Length>0)a.EntryPoints.Add(ep);}
   a.GitHubTag=EngineData.String(d,"GitHubTag","");
   // Each GitHub note is copied field by field. Non-dictionary items are ignored.
   var notes=EngineData.List(d,"GitHubNotes");if(notes!=null)foreach(var item in notes){var e=item as IDictionary<string,object>;if(e!=null)a.GitHubNotes.Add(new WebsiteHelperGitHubNote{Asset=EngineData.String(e,"Asset",""),Version=EngineData.String(e,"Version",""),Line=EngineData.String(e,"Line",""),SameAsTag=EngineData.Boolean(e,"SameAsTag",false)});}
   a.GitHubSuggestedAsset=EngineData.String(d,"GitHubSuggestedAsset","");a.GitHubSuggestedVersionSource=EngineData.String(d,"GitHubSuggestedVersionSource","");
   a.VersionRange=EngineData.String(d,"VersionRange","");a.VersionRangeFrom=EngineData.String(d,"VersionRangeFrom","");
   // The nested NameCheck and Provider dictionaries are flattened into fields. When either is
   // absent, its fields stay empty.
   var nameCheck=EngineData.Dictionary(d,"NameCheck");if(nameCheck!=null){a.NameCheckKind=EngineData.String(nameCheck,"Kind","");a.NameSuggested=EngineData.String(nameCheck,"Suggested","");a.NameMessage=EngineData.String(nameCheck,"Message","");}
   var provider=EngineData.Dictionary(d,"Provider");if(provider!=null){a.ProviderKind=EngineData.String(provider,"Kind","");a.ProviderRepo=EngineData.String(provider,"Repo","");a.ProviderProject=EngineData.String(provider,"Project","");a.ProviderReason=EngineData.String(provider,"Reason","");a.ProviderDefaultFile=EngineData.String(provider,"DefaultFile","");}
   WebsiteHelperPreview.AddStrings(a.Issues,EngineData.List(d,"Issues"));
   WebsiteHelperPreview.AddStrings(a.Notes,EngineData.List(d,"Notes"));
   // Candidates keep the engine's order. Each one is built by WebsiteHelperCandidate.From.
   var rows=EngineData.List(d,"Candidates");if(rows!=null)foreach(var item in rows){var e=item as IDictionary<string,object>;if(e!=null)a.Candidates.Add(WebsiteHelperCandidate.From(e));}
   // Followed pages are stored only as display text "To (Why)", so their parts cannot be read back
   // separately.
   var followed=EngineData.List(d,"FollowedPages");if(followed!=null)foreach(var item in followed){var e=item as IDictionary<string,object>;if(e!=null)a.FollowedPages.Add(EngineData.String(e,"To","")+" ("+EngineData.String(e,"Why","")+")");}return a;}
 }
 internal sealed class WebsiteHelperGitHubNote {
  public string Asset="";public string Version="";public string Line="";public bool SameAsTag;
 }
 internal sealed class WebsiteHelperTest {
  public bool Ok;public string Name="";public string Detail="";
 }
 internal sealed class WebsiteHelperEntryPoint {
  public string Kind="";public string Url="";public string Text="";
  /// <summary>
  /// A null or unlisted kind falls back to the generic "목록" label.
  /// </summary>
  public string KindLabel{get{switch(Kind??""){case "Category":return "분류 목록";case "Page":return "제품 페이지";case "Tag":return "태그 목록";default:return "목록";}}}
 }
 internal sealed class WebsiteHelperAnalyzeRequest {
  /// <summary>
  /// Input for an analysis run. VersionRange has no initializer, so it is null unless the caller
  /// sets it.
  /// </summary>
  public string PageUrl="";public string Purpose="";public IDictionary<string,object> App;public string VersionPageUrl="";public string ExtraHosts="";public string ExtraHostFamilies="";public string VersionRange;
 }
 internal sealed class WebsiteHelperCause {
  /// <summary>
  /// Value keys are looked up case-insensitively, so "name" and "Name" reach the same entry.
  /// </summary>
  public string Code="";public readonly Dictionary<string,object> Values=new Dictionary<string,object>(System.StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Returns "" when the key is missing, its value is null or its value is a list. Numbers are
  /// formatted with the invariant culture.
  /// </summary>
  public string Text(string name){object value;if(!Values.TryGetValue(name,out value)||value==null||value is System.Collections.IList)return "";return System.Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture);}
  /// <summary>
  /// Returns 0 for missing, null or unparsable values. For example, "12.5" fails int.TryParse and
  /// gives 0.
  /// </summary>
  public int Int(string name){object value;int number;if(!Values.TryGetValue(name,out value)||value==null||!int.TryParse(System.Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture),out number))return 0;return number;}
  /// <summary>
  /// A list value yields its trimmed non-blank items, and a single value yields one trimmed item.
  /// For example, [" a ", "", null] gives ["a"].
  /// </summary>
  public List<string> Texts(string name){var list=new List<string>();object value;if(!Values.TryGetValue(name,out value)||value==null)return list;var many=value as System.Collections.IList;
   if(many!=null&&!(value is string)){foreach(var one in many)if(one!=null&&System.Convert.ToString(one).Trim().Length>0)list.Add(System.Convert.ToString(one).Trim());}
   else if(System.Convert.ToString(value).Trim().Length>0)list.Add(System.Convert.ToString(value).Trim());return list;}
  /// <summary>
  /// Values are copied one by one into the case-insensitive dictionary. If two keys differ only in
  /// case, the later one overwrites the earlier.
  /// </summary>
  internal static WebsiteHelperCause From(IDictionary<string,object> d){var c=new WebsiteHelperCause();if(d==null)return c;
   c.Code=EngineData.String(d,"Code","");var values=EngineData.Dictionary(d,"Values");if(values!=null)foreach(var item in values)c.Values[item.Key]=item.Value;return c;}
 }
 internal sealed class WebsiteHelperPreviewRequest {
  public string PageUrl="";public string Href="";public bool ProductConfirmed;public string VersionChoice="";public string CustomVersionRegex="";public string ExtraHosts="";public string ViaHref="";public string Purpose="";public string ArchivePasswordChoice="";public string InstallerChoice="";
  public string VersionPageUrl="";public string VersionPageRule="";public string ExtraHostFamilies="";public string ChannelChoice="";public string ReleaseTypeChoice="";public string ArchiveDuplicateChoice="";
  /// <summary>
  /// VersionRange and DeleteItems are null by default, unlike the empty-string fields.
  /// </summary>
  public string VersionRange;public bool VersionBasisConfirmed;public List<string> DeleteItems;
 }
 /// <summary>버전을 어떻게 밝혀냈는지 붙어 있는 진술.</summary>
 internal sealed class WebsiteHelperVersionStatement {
  public string Version="";public string Source="";public string Text="";public string Rule="";public string Why="";
  /// <summary>이 제품의 현재 판이 아님. 목록에는 옛 판의 숫자도 함께 놓인다.
  /// 숨기지 않고, 다르게 보일 뿐이다.</summary>
  public bool Legacy;
  /// <summary>같은 제품의 다른 운영체제용 숫자. 근거로 받지 않는다.</summary>
  public bool OtherSystem;public string Os="";
  public bool Ready;
  /// <summary>
  /// FileRow appends the operating system only when Os is non-empty. Unlisted sources show their
  /// raw code.
  /// </summary>
  public string SourceLabel{get{switch(Source??""){case "Mention":return "프로그램 이름과 버전";case "Dated":return "날짜가 붙은 최신 항목";case "Release":return "현재 릴리스 제목";case "FileRow":return "프로그램 파일 행의 버전"+((Os??"").Length>0?" · "+Os:"");case "Label":return "이 프로그램 페이지의 버전 표시";case "DateList":return "버전 목록의 최신 날짜형 번호";case "History":return "변경 기록의 맨 위 항목";default:return Source??"";}}}
  /// <summary>
  /// The text is trimmed and cut to 90 characters plus "…". Legacy is checked before OtherSystem,
  /// so a statement with both set shows only the legacy note. For example, a Legacy statement with
  /// Why "x" gives "&lt;version&gt; (&lt;label&gt; · 지난 판 안내 - 현재 버전 아님(x)) · &lt;text&gt;".
  /// </summary>
  public override string ToString(){string t=(Text??"").Trim();if(t.Length>90)t=t.Substring(0,90)+"…";return Version+" ("+SourceLabel+(Legacy?" · 지난 판 안내 - 현재 버전 아님"+((Why??"").Length>0?"("+Why+")":""):(OtherSystem?" · 다른 운영체제 파일 - 이 PC의 근거 아님":""))+") · "+t;}
 }
 internal sealed class WebsiteHelperPhraseRequest {
  /// <summary>
  /// Occurrence starts at -1 rather than 0.
  /// </summary>
  public bool Render;public string PageUrl="";public string PlainText="";public string Phrase="";public string Version="";public int Occurrence=-1;public string ExtraHosts="";
 }
 internal sealed class WebsiteHelperPhraseNumber {
  public int Index;public int Length;public string Value="";public string Kind="";public bool Spaced;
 }
 internal sealed class WebsiteHelperPhrasePlace {
  public string Version="";public string Context="";
  /// <summary>
  /// The context is trimmed and cut to 110 characters plus "…", then quoted after the version.
  /// </summary>
  public override string ToString(){string c=(Context??"").Trim();if(c.Length>110)c=c.Substring(0,110)+"…";return Version+" · \""+c+"\"";}
 }
}
