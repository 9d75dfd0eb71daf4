# Engine.Core.ps1: the engine's actions and the helpers they share. EngineBridge.ps1 dot-sources this
# file once per process, then hands the request to Invoke-EngineRequest. It must run under Windows
# PowerShell 5.1 as well as PowerShell 7: no ?:, ??, ?. , -Parallel or ConvertFrom-Json -AsHashtable.
#
# Each action registers itself in the region where it is written:
#     $script:EngineActions['myAction'] = { param($Request) ... New-EngineResponse -Message 'OK' -Data @{ ... } }
# $Request.Data is the request Data (a PSCustomObject). The last New-EngineResponse a handler outputs
# is the response; a throw becomes Success=false with the message. Loading this file has no effects.
#
# Helpers for actions:
#   Get-EngineValue / Set-EngineValue   read a key (with a default) / add or set a key, on an object or dictionary
#   Resolve-EnginePath                  a path from config as a full path; relative ones against ProjectRoot
#   Read-EngineConfig / Write-EngineConfig   runtime/config.json; the write is atomic, keeps config.json.bak,
#                                       and is refused outside the mutation lock
#   Invoke-EngineLocked { ... }         runs the block under the mutation lock; busy → ENGINE_BUSY response
#   Enter-EngineMutationLock / Exit-EngineMutationLock   the same lock taken by hand (re-entrant)
#   New-EngineResponse                  the response envelope (Success, Action, Message, Data)
#   Stop-EngineAction                   throws a Korean message with an ErrorCode that reaches Data.ErrorCode
#   ConvertTo-EngineJson                JSON as the C# side reads it (arrays stay arrays, booleans booleans)
#   Write-EngineProgress                one progress line (Status, Detail, Percent, Files/Bytes, Kind, Item)
#   Enter-EngineCommit / Exit-EngineCommit   mark the stretch a cancel must not interrupt
#   Request-EngineInteraction           asks the user through the C# handler; returns @{ Accepted; Answer }
#   Test-EngineCancelRequested / Assert-EngineNotCancelled   the cancel check; the throw answers Cancelled=true
#   Write-EngineLog / Get-EngineLogDir  a line in LogDir (default <root>\logs); never throws
#   Invoke-EngineWebRequest             every HTTP request (GET/HEAD, Range, download to a file, redirects, the
#                                       GitHub token); honours PORTABLE_MANAGER_UPSTREAM (the stand-in stubs/upstream.py)
# Response rules: lists go in @(...) (a one-item list stays a list), flags are $true/$false, counts [int],
# text [string] (a string from Get-Content carries extra members that 5.1 would write as an object).

$script:EngineActions = @{}
$script:EngineProjectRoot = ''
$script:EngineControlDirectory = ''
$script:EngineCurrentAction = ''
$script:EngineCommitInProgress = $false
$script:EngineLastProgress = @{ Status = ''; Detail = ''; Percent = -1 }
$script:EngineLock = $null
$script:EngineLogDir = $null
$script:EngineUtf8 = New-Object System.Text.UTF8Encoding($false)
$script:EngineBusyMessage = '다른 변경 작업이 진행 중입니다. 잠시 후 다시 시도해주세요.'

# Windows PowerShell 5.1 writes arrays that carry its extra Count member as {"value":[...],"Count":n}.
if ($PSVersionTable.PSVersion.Major -lt 6) {
    Remove-TypeData -TypeName System.Array -ErrorAction SilentlyContinue
}

# region Frame

function Initialize-EngineContext {
    param([string]$ProjectRoot, [string]$ControlDirectory = '')
    $script:EngineProjectRoot = [System.IO.Path]::GetFullPath($ProjectRoot)
    $script:EngineControlDirectory = $ControlDirectory
}

function Get-EngineValue {
    param($Object, [string]$Name, $Default = $null)
    if ($null -eq $Object) { return $Default }
    if ($Object -is [System.Collections.IDictionary]) {
        foreach ($entry in $Object.GetEnumerator()) {
            if ([string]::Equals([string]$entry.Key, $Name, [System.StringComparison]::OrdinalIgnoreCase)) {
                if ($null -eq $entry.Value) { return $Default }
                return , $entry.Value
            }
        }
        return $Default
    }
    $property = $Object.PSObject.Properties[$Name]
    if ($null -eq $property -or $null -eq $property.Value) { return $Default }
    return , $property.Value
}

function Set-EngineValue {
    param($Object, [string]$Name, $Value)
    if ($Object -is [System.Collections.IDictionary]) {
        $Object[$Name] = $Value
        return
    }
    $property = $Object.PSObject.Properties[$Name]
    if ($null -ne $property) { $property.Value = $Value }
    else { Add-Member -InputObject $Object -NotePropertyName $Name -NotePropertyValue $Value }
}

function Resolve-EnginePath {
    param([string]$Path)
    if ([string]::IsNullOrWhiteSpace($Path)) { return '' }
    $value = $Path.Trim()
    # Configs written on Windows use backslashes.
    if ([System.IO.Path]::DirectorySeparatorChar -ne '\') { $value = $value.Replace('\', '/') }
    if (-not [System.IO.Path]::IsPathRooted($value)) {
        $value = [System.IO.Path]::Combine($script:EngineProjectRoot, $value)
    }
    return [System.IO.Path]::GetFullPath($value)
}

function New-EngineResponse {
    param([bool]$Success = $true, [string]$Message = '', $Data = $null, [string]$Action = $script:EngineCurrentAction)
    if ($null -eq $Data) { $Data = [ordered]@{} }
    return [ordered]@{ Success = $Success; Action = $Action; Message = $Message; Data = $Data }
}

function Stop-EngineAction {
    param([string]$Message, [string]$ErrorCode = '')
    $exception = New-Object System.InvalidOperationException($Message)
    if ($ErrorCode.Length -gt 0) { $exception.Data['ErrorCode'] = $ErrorCode }
    throw $exception
}

function ConvertTo-EngineJson {
    param($Value, [switch]$Compress)
    return (ConvertTo-Json -InputObject $Value -Depth 100 -Compress:$Compress)
}

function Write-EngineLine {
    param([string]$Text)
    [Console]::Out.WriteLine($Text)
    [Console]::Out.Flush()
}

function Write-EngineProgress {
    param([string]$Status = '', [string]$Detail = '', [int]$Percent = -1,
        [long]$Files = -1, [long]$FilesTotal = -1, [long]$Bytes = -1, [long]$BytesTotal = -1,
        [string]$Kind = '', $Item = $null)
    $script:EngineLastProgress = @{ Status = $Status; Detail = $Detail; Percent = $Percent }
    # Every line carries the commit state: the C# side keeps the last one it saw.
    $line = [ordered]@{
        Status = $Status; Detail = $Detail; Percent = $Percent
        CommitInProgress = [bool]$script:EngineCommitInProgress
        Files = $Files; FilesTotal = $FilesTotal; Bytes = $Bytes; BytesTotal = $BytesTotal
    }
    if ($Kind.Length -gt 0) { $line.Kind = $Kind }
    if ($null -ne $Item) { $line.Item = $Item }
    Write-EngineLine ('##PM:progress ' + (ConvertTo-EngineJson -Value $line -Compress))
}

function Enter-EngineCommit {
    # Until Exit-EngineCommit, a cancel waits: the C# side starts its grace time only afterwards.
    $script:EngineCommitInProgress = $true
    $last = $script:EngineLastProgress
    Write-EngineProgress -Status $last.Status -Detail $last.Detail -Percent $last.Percent
}

function Exit-EngineCommit {
    $script:EngineCommitInProgress = $false
    $last = $script:EngineLastProgress
    Write-EngineProgress -Status $last.Status -Detail $last.Detail -Percent $last.Percent
}

function Test-EngineCancelRequested {
    if ([string]::IsNullOrEmpty($script:EngineControlDirectory)) { return $false }
    return [System.IO.File]::Exists([System.IO.Path]::Combine($script:EngineControlDirectory, 'cancel.request'))
}

function Assert-EngineNotCancelled {
    if (Test-EngineCancelRequested) {
        $exception = New-Object System.OperationCanceledException('작업을 취소했습니다.')
        $exception.Data['Cancelled'] = $true
        throw $exception
    }
}

function Request-EngineInteraction {
    param([string]$Kind, [string]$Title = '', [string]$Message = '', $Data = $null)
    $refused = @{ Accepted = $false; Answer = '' }
    if ([string]::IsNullOrEmpty($script:EngineControlDirectory)) { return $refused }
    if ($null -eq $Data) { $Data = [ordered]@{} }
    $id = [guid]::NewGuid().ToString('N')
    $question = [ordered]@{ Id = $id; Kind = $Kind; Title = $Title; Message = $Message; Data = $Data }
    Write-EngineLine ('##PM:interaction ' + (ConvertTo-EngineJson -Value $question -Compress))
    $answerFile = [System.IO.Path]::Combine($script:EngineControlDirectory, 'answer-' + $id + '.json')
    while (-not [System.IO.File]::Exists($answerFile)) {
        if (Test-EngineCancelRequested) { return $refused }
        Start-Sleep -Milliseconds 50
    }
    $answer = [System.IO.File]::ReadAllText($answerFile, $script:EngineUtf8) | ConvertFrom-Json
    try { [System.IO.File]::Delete($answerFile) } catch { }
    return @{ Accepted = ($answer.Accepted -eq $true); Answer = [string]$answer.Answer }
}

function Get-EngineConfigPath {
    return [System.IO.Path]::Combine([System.IO.Path]::Combine($script:EngineProjectRoot, 'runtime'), 'config.json')
}

function Read-EngineConfig {
    param([string]$Path = (Get-EngineConfigPath))
    if (-not [System.IO.File]::Exists($Path)) {
        Stop-EngineAction -Message ('runtime\config.json을 찾을 수 없습니다: ' + $Path) -ErrorCode 'CONFIG_INVALID'
    }
    $config = $null
    $problem = ''
    try {
        $bytes = [System.IO.File]::ReadAllBytes($Path)
        $start = 0
        if ($bytes.Length -ge 3 -and $bytes[0] -eq 0xEF -and $bytes[1] -eq 0xBB -and $bytes[2] -eq 0xBF) { $start = 3 }
        # Invalid UTF-8 is refused, not silently repaired.
        $text = (New-Object System.Text.UTF8Encoding($false, $true)).GetString($bytes, $start, $bytes.Length - $start)
        $config = $text | ConvertFrom-Json
    }
    catch { $problem = $_.Exception.Message }
    if ($problem.Length -eq 0 -and $config -isnot [System.Management.Automation.PSCustomObject]) {
        $problem = '최상위가 JSON 객체가 아닙니다.'
    }
    if ($problem.Length -gt 0) {
        Stop-EngineAction -Message ('runtime\config.json을 읽지 못했습니다: ' + $problem) -ErrorCode 'CONFIG_INVALID'
    }
    return $config
}

function Write-EngineConfig {
    param($Config, [string]$Path = (Get-EngineConfigPath))
    if ($null -eq $script:EngineLock) { throw 'runtime\config.json은 변경 작업 잠금 안에서만 저장합니다.' }
    $folder = [System.IO.Path]::GetDirectoryName($Path)
    [void][System.IO.Directory]::CreateDirectory($folder)
    $bytes = $script:EngineUtf8.GetBytes((ConvertTo-EngineJson -Value $Config))
    $temp = [System.IO.Path]::Combine($folder, '.config.save.' + [guid]::NewGuid().ToString('N') + '.tmp')
    try {
        $stream = New-Object System.IO.FileStream($temp, [System.IO.FileMode]::CreateNew, [System.IO.FileAccess]::Write, [System.IO.FileShare]::None)
        try {
            $stream.Write($bytes, 0, $bytes.Length)
            $stream.Flush($true)
        }
        finally { $stream.Dispose() }
        if ([System.IO.File]::Exists($Path)) { [System.IO.File]::Replace($temp, $Path, $Path + '.bak') }
        else { [System.IO.File]::Move($temp, $Path) }
    }
    finally {
        if ([System.IO.File]::Exists($temp)) { try { [System.IO.File]::Delete($temp) } catch { } }
    }
}

function Enter-EngineMutationLock {
    # The names match src/Infrastructure/EngineMutationLock.cs, so the C# side and the engine
    # exclude each other. Returns $false when another run holds the lock.
    if ($null -ne $script:EngineLock) {
        $script:EngineLock.Depth++
        return $true
    }
    $full = [System.IO.Path]::GetFullPath($script:EngineProjectRoot)
    if ($full.Length -gt [System.IO.Path]::GetPathRoot($full).Length) { $full = $full.TrimEnd([char[]]@('\', '/')) }
    $sha = [System.Security.Cryptography.SHA256]::Create()
    try { $digest = $sha.ComputeHash([System.Text.Encoding]::UTF8.GetBytes($full.ToLowerInvariant())) }
    finally { $sha.Dispose() }
    $hash = -join ($digest | ForEach-Object { $_.ToString('x2') })
    $name = 'UniversalPortableUpdater_' + $hash
    $mutex = $null
    try { $mutex = New-Object System.Threading.Mutex($false, ('Global\' + $name)) }
    catch [System.UnauthorizedAccessException] { $mutex = New-Object System.Threading.Mutex($false, ('Local\' + $name)) }
    $held = $false
    try { $held = $mutex.WaitOne(0, $false) }
    catch [System.Threading.AbandonedMutexException] { $held = $true }
    if (-not $held) {
        $mutex.Dispose()
        return $false
    }
    $file = $null
    try {
        $file = New-Object System.IO.FileStream([System.IO.Path]::Combine($full, '.updater.instance.lock'),
            [System.IO.FileMode]::OpenOrCreate, [System.IO.FileAccess]::ReadWrite, [System.IO.FileShare]::None)
    }
    catch [System.IO.DirectoryNotFoundException] {
        $mutex.ReleaseMutex(); $mutex.Dispose()
        Stop-EngineAction -Message ('변경 작업 잠금을 확인하지 못했습니다: ' + $full)
    }
    catch [System.IO.IOException] {
        # The file is open elsewhere: another process holds the lock.
        $mutex.ReleaseMutex(); $mutex.Dispose()
        return $false
    }
    catch {
        $mutex.ReleaseMutex(); $mutex.Dispose()
        throw
    }
    $script:EngineLock = @{ Mutex = $mutex; File = $file; Depth = 1 }
    return $true
}

function Exit-EngineMutationLock {
    $lock = $script:EngineLock
    if ($null -eq $lock) { return }
    $lock.Depth--
    if ($lock.Depth -gt 0) { return }
    # The file closes before the mutex is released, as in the C# lease.
    try { $lock.File.Dispose() } catch { }
    try { $lock.Mutex.ReleaseMutex() } catch { }
    try { $lock.Mutex.Dispose() } catch { }
    $script:EngineLock = $null
}

function Invoke-EngineLocked {
    param([scriptblock]$ScriptBlock)
    if (-not (Enter-EngineMutationLock)) {
        return New-EngineResponse -Success $false -Message $script:EngineBusyMessage -Data ([ordered]@{ ErrorCode = 'ENGINE_BUSY' })
    }
    try { & $ScriptBlock }
    finally { Exit-EngineMutationLock }
}

function Get-EngineLogDir {
    param($Config = $null)
    if ($null -eq $Config) {
        try { $Config = Read-EngineConfig } catch { $Config = $null }
    }
    $setting = [string](Get-EngineValue (Get-EngineValue $Config 'Settings') 'LogDir' '')
    if ($setting.Trim().Length -eq 0) { $setting = 'logs' }
    return Resolve-EnginePath $setting
}

function Write-EngineLog {
    param([string]$Message)
    try {
        if ($null -eq $script:EngineLogDir) { $script:EngineLogDir = Get-EngineLogDir }
        [void][System.IO.Directory]::CreateDirectory($script:EngineLogDir)
        $now = [DateTime]::Now
        $file = [System.IO.Path]::Combine($script:EngineLogDir, 'Engine_' + $now.ToString('yyyyMMdd') + '.log')
        $line = $now.ToString('yyyy-MM-dd HH:mm:ss.fff') + ' [' + $script:EngineCurrentAction + '] ' + $Message + [Environment]::NewLine
        [System.IO.File]::AppendAllText($file, $line, $script:EngineUtf8)
    }
    catch { }
}

function Invoke-EngineRequest {
    param($Request)
    $action = [string](Get-EngineValue $Request 'Action' '')
    $script:EngineCurrentAction = $action
    if ($action.Length -eq 0 -or -not $script:EngineActions.ContainsKey($action)) {
        return New-EngineResponse -Success $false -Message ('알 수 없는 엔진 작업입니다: ' + $action)
    }
    try {
        $output = @(& $script:EngineActions[$action] $Request)
        for ($i = $output.Count - 1; $i -ge 0; $i--) {
            $item = $output[$i]
            if ($item -is [System.Collections.IDictionary] -and $item.Contains('Success')) { return $item }
        }
        return New-EngineResponse -Success $false -Message ('엔진 작업이 결과를 돌려주지 않았습니다: ' + $action)
    }
    catch {
        $exception = $_.Exception
        while ($exception -is [System.Management.Automation.MethodInvocationException] -and $null -ne $exception.InnerException) {
            $exception = $exception.InnerException
        }
        $data = [ordered]@{}
        if ($exception.Data.Contains('ErrorCode')) { $data.ErrorCode = [string]$exception.Data['ErrorCode'] }
        if ($exception.Data.Contains('Cancelled')) { $data.Cancelled = $true }
        else { Write-EngineLog ('ERROR ' + $exception.Message + ' ' + $_.ScriptStackTrace) }
        return New-EngineResponse -Success $false -Message $exception.Message -Data $data
    }
    finally {
        # A handler that forgot to release the lock does not keep it past its request.
        while ($null -ne $script:EngineLock) { Exit-EngineMutationLock }
    }
}

$script:EngineActions['ping'] = {
    param($Request)
    New-EngineResponse -Message 'OK'
}

# endregion

# region Start and close (saveUiState, startupRecovery, updateCapability, saveHelpFontSize)
# endregion

# region Upstream web path
# Every HTTP request of the engine goes through Invoke-EngineWebRequest, and only this function reads the
# setting PORTABLE_MANAGER_UPSTREAM (for example http://127.0.0.1:8931, the stand-in stubs/upstream.py).
# When it is set, a request for https://HOST/PATH?Q is sent to {setting}/HOST/PATH?Q, the header
# X-Forwarded-Proto carrying the logical scheme, and each redirect that comes back is followed the same
# way. Host checks, GitHub/SourceForge detection and the URLs shown and saved keep the logical URL, which
# is what the result's Url, Hops and Location hold. Without the setting the real hosts are asked.
# The token goes only to GitHub's own hosts (release files redirect to signed URLs that need none).
# Returns StatusCode, Url (the final logical URL), Hops (every logical URL asked), Location (a redirect
# left unfollowed, past MaximumRedirection), Headers, ContentType, ContentLength, Bytes, Text (for text
# types) and File (OutFile). An HTTP error status is returned, not thrown; a failed connection throws.
function Invoke-EngineWebRequest {
    param(
        [Parameter(Mandatory = $true)][string]$Uri,
        [ValidateSet('GET', 'HEAD')][string]$Method = 'GET',
        [hashtable]$Headers = @{},
        [string]$Range = '',
        [string]$OutFile = '',
        [string]$Token = '',
        [int]$MaximumRedirection = 10,
        [int]$TimeoutSec = 100
    )
    $upstream = ([string]$env:PORTABLE_MANAGER_UPSTREAM).Trim().TrimEnd('/')
    [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12
    $logical = [Uri]$Uri
    $hops = New-Object System.Collections.Generic.List[string]
    $hops.Add($logical.AbsoluteUri)
    for ($redirects = 0; ; $redirects++) {
        $target = $logical
        if ($upstream) { $target = [Uri]($upstream + '/' + $logical.Host + $logical.PathAndQuery) }
        $request = [System.Net.WebRequest]::Create($target)
        $request.Method = $Method
        $request.AllowAutoRedirect = $false
        $request.Timeout = $TimeoutSec * 1000
        $request.ReadWriteTimeout = $TimeoutSec * 1000
        $request.UserAgent = 'PortableManager'
        $request.AutomaticDecompression = [Net.DecompressionMethods]::GZip -bor [Net.DecompressionMethods]::Deflate
        foreach ($name in $Headers.Keys) {
            $value = [string]$Headers[$name]
            switch ($name) {
                'Accept' { $request.Accept = $value }
                'Referer' { $request.Referer = $value }
                'User-Agent' { $request.UserAgent = $value }
                default { $request.Headers[$name] = $value }
            }
        }
        if ($Range -match '^bytes=(\d+)-(\d*)$') {
            if ($matches[2]) { $request.AddRange([long]$matches[1], [long]$matches[2]) } else { $request.AddRange([long]$matches[1]) }
        }
        if ($Token -and @('api.github.com', 'github.com', 'raw.githubusercontent.com') -contains $logical.Host) {
            $request.Headers['Authorization'] = 'Bearer ' + $Token
        }
        if ($upstream) { $request.Headers['X-Forwarded-Proto'] = $logical.Scheme }
        try { $response = $request.GetResponse() }
        catch [System.Net.WebException] {
            $response = $_.Exception.Response
            if ($null -eq $response) { throw }
        }
        $status = [int]$response.StatusCode
        $location = $response.Headers['Location']
        if ($location) { $location = (New-Object Uri($logical, $location)).AbsoluteUri }
        if ($location -and @(301, 302, 303, 307, 308) -contains $status -and $redirects -lt $MaximumRedirection) {
            $response.Close()
            $logical = [Uri]$location
            $hops.Add($location)
            continue
        }
        $contentType = [string]$response.ContentType
        $contentLength = [long]$response.ContentLength
        $headerTable = @{}
        foreach ($key in $response.Headers.AllKeys) { $headerTable[$key] = $response.Headers[$key] }
        if ($location) { $headerTable['Location'] = $location }
        $bytes = $null
        $text = $null
        try {
            if ($Method -ne 'HEAD' -and $OutFile) {
                $file = [IO.File]::Create($OutFile)
                try { $response.GetResponseStream().CopyTo($file) } finally { $file.Dispose() }
            } elseif ($Method -ne 'HEAD') {
                $memory = New-Object IO.MemoryStream
                $response.GetResponseStream().CopyTo($memory)
                $bytes = $memory.ToArray()
                if ($contentType -match '^(text/|application/(json|xml|atom|rss|xhtml|.*\+json|.*\+xml))|^$') {
                    $encoding = [Text.Encoding]::UTF8
                    if ($contentType -match 'charset=([\w-]+)') {
                        try { $encoding = [Text.Encoding]::GetEncoding($matches[1]) } catch { }
                    }
                    $text = $encoding.GetString($bytes)
                }
            }
        } finally { $response.Close() }
        return [pscustomobject]@{
            StatusCode = $status; Url = $logical.AbsoluteUri; Hops = $hops.ToArray(); Location = [string]$location
            Headers = $headerTable; ContentType = $contentType; ContentLength = $contentLength
            Bytes = $bytes; Text = $text; File = $OutFile
        }
    }
}
# endregion

# region Settings
# endregion

# region Records
# Adding, editing and organising program records (newManualApp, defaultAppPath, saveNewApp,
# saveExistingApp, setAppsInactive, removeApps, sortAppsByName, moveAppOrder), backup and restore
# (exportAppSettings, importAppSettings) and sharing (shareExport, shareInspect, shareRegister).

# The field each source needs, which also tells two registrations of one program apart.
$script:RecordSourceFields = [ordered]@{
    GitHub = 'Repo'; WinGet = 'WinGetPackageId'; Scoop = 'ScoopManifest'; PortableApps = 'PortableAppsFolder'
    SourceForge = 'SourceForgeProject'; Website = 'WebsitePageUrl'; FileHorse = 'FileHorsePageUrl'; Chocolatey = 'ChocolateyPackageId'
}

# The schema defaults, the engine's copy of ProgramSettingsComparer.BuildDefaults.
$script:RecordDefaults = [ordered]@{}
foreach ($key in @('Name', 'Repo', 'InstallPath', 'ProcessName', 'WinGetPackageId', 'WinGetArchitecture', 'WinGetInstallerType',
        'WinGetScope', 'WinGetLocale', 'ScoopBucketRepo', 'ScoopManifest', 'PortableAppsFolder', 'PortableAppsFilePrefix',
        'SourceForgeProject', 'SourceForgePath', 'SourceForgeFileRegex', 'SourceForgeFolderVersionRegex', 'WebsitePageUrl',
        'WebsiteFileRegex', 'WebsiteAllowedHosts', 'FileHorsePageUrl', 'FileHorseVersionRegex', 'FileHorseOfficialPageUrl',
        'FileHorseOfficialHrefRegex', 'FileHorseOfficialAllowedHosts', 'FileHorseDownloadFileName', 'ChocolateyPackageId',
        'ChocolateyPayloadPath', 'AssetRegex', 'ExcludeRegex', 'VersionRegex', 'CurrentVersion', 'ETag', 'RenameOriginal',
        'RenameTarget', 'ReleaseId', 'AssetFingerprint', 'VersionExePath', 'SourceVersion', 'RollbackPath', 'LastUpdateUtc',
        'LastTransactionId')) { $script:RecordDefaults[$key] = '' }
foreach ($key in @('IncludePreRelease', 'PortableAppsAllowOnlineInstaller', 'LegacyVersionCapture', 'SelectHighestAssetVersion',
        'ForceExtract', 'UseInnounp', 'CleanInstall', 'MoveDirUp', 'UseExeVersion', 'AllowDowngrade')) { $script:RecordDefaults[$key] = $false }
foreach ($key in @('PreserveItems', 'DeleteItems', 'InstalledManifest', 'ExpectedFiles')) { $script:RecordDefaults[$key] = @() }
$script:RecordDefaults['SourceType'] = 'GitHub'
$script:RecordDefaults['ScoopBucket'] = 'main'
$script:RecordDefaults['ScoopArchitecture'] = 'x64'
$script:RecordDefaults['ChocolateyPayloadMode'] = 'Archive'
$script:RecordDefaults['ChocolateyPreferCliQuery'] = $true
$script:RecordDefaults['AssetPatternMode'] = 'Wildcard'
$script:RecordDefaults['InstallMode'] = 'Auto'

# Fields the engine owns; the editor's save never overwrites them (ProgramManagerPage.EngineRecordFields
# sends the same list as Base).
$script:RecordEngineFields = @('Id', 'CurrentVersion', 'LastTransactionId', 'LastUpdateUtc', 'ReleaseId', 'AssetFingerprint',
    'SelectorFingerprint', 'SelectorChange', 'ETag', 'SourceVersion', 'RollbackPath', 'InstalledManifest', 'ExternalInstall',
    'Inactive', 'InactiveUtc', 'LegacyVersionCapture', 'ArchivePasswordProtected', 'LastDownloadVersion')
# The cached version information a restore resets.
$script:RecordCacheFields = @('ETag', 'ReleaseId', 'AssetFingerprint', 'SelectorFingerprint', 'SelectorChange', 'SourceVersion')
# What a share never carries: paths of this PC, the installed version, records, passwords.
$script:RecordShareExcluded = $script:RecordEngineFields + @('InstallPath', 'DownloadFolder', 'Category', 'ArchivePasswordInput', 'InstallerDownloads')
# Settings a share's review lists as effects; a leading "[" marks a notice.
$script:RecordShareEffects = @(
    @('CleanInstall', '클린 설치(설치 때 기존 파일을 지움)'), @('DeleteItems', '[주의] 설치 때 지우는 항목'),
    @('PreserveItems', '설치 때 남기는 항목'), @('ProcessName', '설치 전에 끄는 프로세스'),
    @('PromoteFolder', '하위 폴더를 설치 폴더로 올림'), @('MoveDirUp', '최상위 폴더를 한 단계 올림'),
    @('RenameOriginal', '설치 뒤 파일 이름 바꿈'), @('CreateFolders', '설치 때 만드는 폴더'),
    @('PortablePrepare', '[주의] 설치 프로그램을 포터블로 준비'), @('InstallerExtract', '설치 파일에서 추출'),
    @('IncludePreRelease', '시험판(pre-release) 포함'), @('AllowDowngrade', '낮은 버전으로도 설치'))
$script:RecordListChanged = '목록이 바뀌었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.'

function Get-RecordList {
    # A list from a request or config key as an array (empty when missing).
    param($Object, [string]$Name)
    $value = Get-EngineValue $Object $Name
    if ($null -eq $value) { return , (New-Object object[] 0) }
    return , @($value)
}

function Get-RecordText {
    param($Object, [string]$Name)
    return ([string](Get-EngineValue $Object $Name '')).Trim()
}

function Test-RecordSame {
    param([string]$Left, [string]$Right)
    return [string]::Equals($Left, $Right, [System.StringComparison]::OrdinalIgnoreCase)
}

function Get-RecordPurpose {
    # As AppPurposes.Normalize: VersionOnly, Installer, or "" (managed) for anything else.
    param($App)
    $purpose = Get-RecordText $App 'Purpose'
    foreach ($known in @('VersionOnly', 'Installer')) { if (Test-RecordSame $purpose $known) { return $known } }
    return ''
}

function Get-RecordSourceType {
    # The known source name in its own spelling, or "".
    param([string]$Value)
    foreach ($known in $script:RecordSourceFields.Keys) { if (Test-RecordSame $Value.Trim() $known) { return $known } }
    return ''
}

function Copy-RecordApp {
    param($App, [string[]]$Skip = @())
    $copy = [pscustomobject]@{}
    foreach ($property in $App.PSObject.Properties) {
        if ($Skip -notcontains $property.Name) { Add-Member -InputObject $copy -NotePropertyName $property.Name -NotePropertyValue $property.Value }
    }
    return $copy
}

function Add-RecordDefaults {
    # Adds the absent schema keys with their default values.
    param($App)
    foreach ($key in $script:RecordDefaults.Keys) {
        if ($null -eq $App.PSObject.Properties[$key]) { Add-Member -InputObject $App -NotePropertyName $key -NotePropertyValue $script:RecordDefaults[$key] }
    }
}

function Get-RecordFolderName {
    # As DefaultInstallPath.FolderName on the C# side: forbidden and control characters become "_",
    # trailing dots and spaces go.
    param([string]$Name)
    $builder = New-Object System.Text.StringBuilder
    foreach ($ch in $Name.Trim().ToCharArray()) {
        if ([int]$ch -lt 32 -or '<>:"/\|?*'.IndexOf($ch) -ge 0) { [void]$builder.Append('_') } else { [void]$builder.Append($ch) }
    }
    return $builder.ToString().TrimEnd([char[]]@('.', ' '))
}

function Get-RecordDefaultPath {
    # DefaultAppDir\<folder name>, relative when DefaultAppDir is; "" when the name gives no folder.
    param($Config, [string]$Name)
    $base = Get-RecordText (Get-EngineValue $Config 'Settings') 'DefaultAppDir'
    if ($base.Length -eq 0) { $base = 'Apps' }
    $folder = Get-RecordFolderName $Name
    if ($folder.Length -eq 0) { return '' }
    return [System.IO.Path]::Combine($base, $folder)
}

function Test-RecordInside {
    # True when Inner is Outer or lies inside it.
    param([string]$Outer, [string]$Inner)
    $separators = [char[]]@('\', '/')
    $outerPath = $Outer.TrimEnd($separators)
    $innerPath = $Inner.TrimEnd($separators)
    if (Test-RecordSame $outerPath $innerPath) { return $true }
    return $innerPath.StartsWith($outerPath + [System.IO.Path]::DirectorySeparatorChar, [System.StringComparison]::OrdinalIgnoreCase)
}

function Get-RecordSourceProblem {
    # "" when the source is known and its field is filled.
    param($App)
    $source = Get-RecordText $App 'SourceType'
    if ($source.Length -eq 0) { $source = 'GitHub' }
    $known = Get-RecordSourceType $source
    if ($known.Length -eq 0) { return ('알 수 없는 다운로드 출처입니다: ' + $source) }
    $field = $script:RecordSourceFields[$known]
    if ((Get-RecordText $App $field).Length -eq 0) { return ($known + ' 출처 설정(' + $field + ')을 입력해주세요.') }
    return ''
}

function Get-RecordProblem {
    # The safety check of a save: a name unique within its list and, for managed programs, an
    # install folder that is neither the root (or above it) nor in runtime and overlaps no other
    # program's folder. Apps[Skip] is the entry being replaced. "" when it passes.
    param($App, $Apps, [int]$Skip = -1)
    $name = Get-RecordText $App 'Name'
    if ($name.Length -eq 0) { return '프로그램 이름을 입력해주세요.' }
    $purpose = Get-RecordPurpose $App
    $full = ''
    if ($purpose -eq '') {
        $path = Get-RecordText $App 'InstallPath'
        if ($path.Length -eq 0) { return '설치 폴더를 입력해주세요.' }
        try { $full = Resolve-EnginePath $path } catch { return ('설치 폴더 경로가 올바르지 않습니다: ' + $path) }
        if (Test-RecordInside $full $script:EngineProjectRoot) { return ('프로그램 폴더나 그 상위 폴더에는 설치할 수 없습니다: ' + $path) }
        if (Test-RecordInside (Resolve-EnginePath 'runtime') $full) { return ('runtime 폴더에는 설치할 수 없습니다: ' + $path) }
    }
    for ($i = 0; $i -lt $Apps.Count; $i++) {
        $other = $Apps[$i]
        if ($i -eq $Skip -or $other -isnot [System.Management.Automation.PSCustomObject] -or (Get-RecordPurpose $other) -ne $purpose) { continue }
        $otherName = Get-RecordText $other 'Name'
        if (Test-RecordSame $otherName $name) { return ('같은 목록에 같은 이름의 프로그램이 이미 있습니다: ' + $name) }
        $otherPath = Get-RecordText $other 'InstallPath'
        if ($full.Length -eq 0 -or $otherPath.Length -eq 0) { continue }
        $otherFull = ''
        try { $otherFull = Resolve-EnginePath $otherPath } catch { continue }
        if ((Test-RecordInside $full $otherFull) -or (Test-RecordInside $otherFull $full)) {
            return ("설치 폴더가 '" + $otherName + "'의 설치 폴더와 겹칩니다: " + $otherPath)
        }
    }
    return ''
}

function Protect-RecordPassword {
    # The stored archive password: DPAPI (CurrentUser) on Windows, Base64. Nowhere else to keep it.
    param([string]$Text)
    if ([System.Environment]::OSVersion.Platform -ne [System.PlatformID]::Win32NT) {
        Stop-EngineAction -Message '이 PC에서는 압축 암호를 보호 저장할 수 없습니다. 암호 방식을 바꿔주세요.'
    }
    try { Add-Type -AssemblyName System.Security } catch { }
    $bytes = [System.Security.Cryptography.ProtectedData]::Protect($script:EngineUtf8.GetBytes($Text), $null,
        [System.Security.Cryptography.DataProtectionScope]::CurrentUser)
    return [Convert]::ToBase64String($bytes)
}

function Set-RecordPassword {
    # Stored mode keeps a protected password: a typed one replaces it, none keeps the stored one.
    # Every other mode drops it. The typed text is never saved.
    param($App, $Stored)
    $typed = [string](Get-EngineValue $App 'ArchivePasswordInput' '')
    $protected = ''
    if ((Get-RecordText $App 'ArchivePasswordMode') -eq 'Stored') {
        if ($typed.Length -gt 0) { $protected = Protect-RecordPassword $typed }
        else { $protected = [string](Get-EngineValue $Stored 'ArchivePasswordProtected' '') }
    }
    $App.PSObject.Properties.Remove('ArchivePasswordInput')
    $App.PSObject.Properties.Remove('ArchivePasswordProtected')
    if ($protected.Length -gt 0) { Add-Member -InputObject $App -NotePropertyName 'ArchivePasswordProtected' -NotePropertyValue $protected }
}

function Save-RecordConfig {
    # Writes Apps back; an entry without an Id gets a new one (an existing Id never changes).
    param($Config, $Apps)
    foreach ($app in $Apps) {
        if ($app -is [System.Management.Automation.PSCustomObject] -and (Get-RecordText $app 'Id').Length -eq 0) {
            Set-EngineValue $app 'Id' ([guid]::NewGuid().ToString())
        }
    }
    Set-EngineValue $Config 'Apps' ([object[]]$Apps)
    Write-EngineConfig $Config
}

function Select-RecordRows {
    # The row guard: Indices with ExpectedNames (and ExpectedIds when sent) must still describe the
    # same entries, or the whole batch is refused. Returns the distinct indices in request order.
    param($Apps, $Data, [string]$Target)
    $indices = Get-RecordList $Data 'Indices'
    $names = Get-RecordList $Data 'ExpectedNames'
    $ids = Get-RecordList $Data 'ExpectedIds'
    if ($indices.Count -eq 0) { Stop-EngineAction -Message ($Target + ' 프로그램을 하나 이상 선택해주세요.') }
    if ($names.Count -ne $indices.Count -or ($ids.Count -gt 0 -and $ids.Count -ne $indices.Count)) {
        Stop-EngineAction -Message '선택한 프로그램 정보가 올바르지 않습니다. 목록을 새로고침해주세요.'
    }
    $chosen = New-Object System.Collections.Generic.List[int]
    for ($i = 0; $i -lt $indices.Count; $i++) {
        $index = [int]$indices[$i]
        if ($index -lt 0 -or $index -ge $Apps.Count) {
            Stop-EngineAction -Message ($Target + ' 프로그램이 바뀌었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.')
        }
        if ($chosen.Contains($index)) { continue }
        $app = $Apps[$index]
        $same = $app -is [System.Management.Automation.PSCustomObject] -and (Test-RecordSame (Get-RecordText $app 'Name') ([string]$names[$i]).Trim())
        if ($same -and $ids.Count -gt 0) {
            $expectedId = ([string]$ids[$i]).Trim()
            $same = $expectedId.Length -eq 0 -or (Test-RecordSame (Get-RecordText $app 'Id') $expectedId)
        }
        if (-not $same) { Stop-EngineAction -Message ($Target + ' 프로그램이 외부에서 변경되었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.') }
        $chosen.Add($index)
    }
    return , $chosen.ToArray()
}

function Write-RecordFile {
    # UTF-8 without BOM through a temp file beside the target, so a reader never sees half a file.
    param([string]$Path, [string]$Text)
    $folder = [System.IO.Path]::GetDirectoryName($Path)
    [void][System.IO.Directory]::CreateDirectory($folder)
    $temp = [System.IO.Path]::Combine($folder, '.' + [System.IO.Path]::GetFileName($Path) + '.' + [guid]::NewGuid().ToString('N') + '.tmp')
    try {
        [System.IO.File]::WriteAllText($temp, $Text, $script:EngineUtf8)
        if ([System.IO.File]::Exists($Path)) { [System.IO.File]::Replace($temp, $Path, $null) }
        else { [System.IO.File]::Move($temp, $Path) }
    }
    finally {
        if ([System.IO.File]::Exists($temp)) { try { [System.IO.File]::Delete($temp) } catch { } }
    }
}

function Get-RecordOrderKey {
    # As NameSortPlan.OrderKey: "id:<guid>" for an entry with a GUID Id, else "#<position>:<name>".
    param($App, [int]$Position)
    $id = [guid]::Empty
    if ([guid]::TryParse((Get-RecordText $App 'Id'), [ref]$id) -and $id -ne [guid]::Empty) { return 'id:' + $id.ToString('D') }
    return '#' + $Position + ':' + (Get-RecordText $App 'Name')
}

function Invoke-RecordReorder {
    # sortAppsByName and moveAppOrder: the C# plans the order. The engine checks that the list is
    # still the one planned on (ExpectedKeys) and applies NewOrder (NewOrder[k] = the old position
    # that ends up at k).
    param($Request)
    $keys = Get-RecordList $Request.Data 'ExpectedKeys'
    $order = Get-RecordList $Request.Data 'NewOrder'
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $apps = Get-RecordList $config 'Apps'
        if ($keys.Count -ne $apps.Count -or $order.Count -ne $apps.Count) { Stop-EngineAction -Message $script:RecordListChanged }
        for ($i = 0; $i -lt $apps.Count; $i++) {
            if ($apps[$i] -isnot [System.Management.Automation.PSCustomObject] -or
                -not [string]::Equals((Get-RecordOrderKey $apps[$i] $i), [string]$keys[$i], [System.StringComparison]::Ordinal)) {
                Stop-EngineAction -Message $script:RecordListChanged
            }
        }
        $used = New-Object bool[] $apps.Count
        $sorted = New-Object object[] $apps.Count
        $changed = $false
        for ($k = 0; $k -lt $order.Count; $k++) {
            $from = -1
            if (-not [int]::TryParse([string]$order[$k], [ref]$from) -or $from -lt 0 -or $from -ge $apps.Count -or $used[$from]) {
                Stop-EngineAction -Message ('새 순서가 올바르지 않습니다. ' + $script:RecordListChanged)
            }
            $used[$from] = $true
            $sorted[$k] = $apps[$from]
            if ($from -ne $k) { $changed = $true }
        }
        # No Ids are minted here: the C# keeps building keys from the rows it has, and a row
        # without an Id keeps its position key.
        if ($changed) {
            Set-EngineValue $config 'Apps' $sorted
            Write-EngineConfig $config
        }
        New-EngineResponse -Message 'OK' -Data ([ordered]@{ Changed = $changed })
    }
}

$script:EngineActions['newManualApp'] = {
    param($Request)
    $name = Get-RecordText $Request.Data 'Name'
    $provider = Get-RecordText $Request.Data 'Provider'
    if ($name.Length -eq 0) { Stop-EngineAction -Message '프로그램 이름을 입력해주세요.' }
    $source = Get-RecordSourceType $provider
    if ($source.Length -eq 0) { Stop-EngineAction -Message ('지원하지 않는 다운로드 출처입니다: ' + $provider) }
    $config = Read-EngineConfig
    $app = [pscustomobject]@{ Name = $name; SourceType = $source }
    Add-RecordDefaults $app
    Set-EngineValue $app 'InstallPath' ([string](Get-RecordDefaultPath $config $name))
    Set-EngineValue $app 'CleanInstall' ((Get-RecordText (Get-EngineValue $config 'Settings') 'NewProgramCleanInstall') -eq '1')
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ App = $app })
}

$script:EngineActions['defaultAppPath'] = {
    param($Request)
    $path = Get-RecordDefaultPath (Read-EngineConfig) ([string](Get-EngineValue $Request.Data 'Name' ''))
    if ($path.Length -eq 0) { Stop-EngineAction -Message '이 이름으로는 폴더 이름을 만들 수 없습니다.' }
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ InstallPath = [string]$path })
}

$script:EngineActions['saveNewApp'] = {
    param($Request)
    $app = Get-EngineValue $Request.Data 'App'
    if ($app -isnot [System.Management.Automation.PSCustomObject]) { Stop-EngineAction -Message '저장할 프로그램 설정이 없습니다.' }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $apps = Get-RecordList $config 'Apps'
        $saved = Copy-RecordApp $app @('Id')
        Set-EngineValue $saved 'Name' (Get-RecordText $saved 'Name')
        $problem = Get-RecordSourceProblem $saved
        if ($problem.Length -eq 0) { $problem = Get-RecordProblem $saved $apps }
        if ($problem.Length -gt 0) { Stop-EngineAction -Message $problem }
        Set-EngineValue $saved 'Id' ([guid]::NewGuid().ToString())
        Add-RecordDefaults $saved
        Set-RecordPassword $saved $null
        Save-RecordConfig $config ($apps + @($saved))
        New-EngineResponse -Message 'OK' -Data ([ordered]@{ App = $saved })
    }
}

$script:EngineActions['saveExistingApp'] = {
    param($Request)
    $app = Get-EngineValue $Request.Data 'App'
    $index = [int](Get-EngineValue $Request.Data 'Index' -1)
    $base = Get-EngineValue $Request.Data 'Base'
    if ($app -isnot [System.Management.Automation.PSCustomObject]) { Stop-EngineAction -Message '저장할 프로그램 설정이 없습니다.' }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $apps = Get-RecordList $config 'Apps'
        $stored = $null
        if ($index -ge 0 -and $index -lt $apps.Count) { $stored = $apps[$index] }
        if ($stored -isnot [System.Management.Automation.PSCustomObject] -or
            -not (Test-RecordSame (Get-RecordText $stored 'Name') (Get-RecordText $Request.Data 'ExpectedName'))) {
            Stop-EngineAction -Message '저장 대상 프로그램이 외부에서 변경되었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.'
        }
        $saved = Copy-RecordApp $app
        Set-EngineValue $saved 'Name' (Get-RecordText $saved 'Name')
        # An engine field keeps the editor's copy only while the stored value is still the one the
        # editor loaded (Base); otherwise an update wrote it meanwhile and the stored value wins.
        foreach ($field in $script:RecordEngineFields) {
            $now = ConvertTo-EngineJson -Value (Get-EngineValue $stored $field) -Compress
            $loaded = ConvertTo-EngineJson -Value (Get-EngineValue $base $field) -Compress
            if ($null -ne $base -and $field -ne 'Id' -and [string]::Equals($now, $loaded, [System.StringComparison]::Ordinal)) { continue }
            $property = $stored.PSObject.Properties[$field]
            if ($null -eq $property) { $saved.PSObject.Properties.Remove($field) }
            else { Set-EngineValue $saved $field $property.Value }
        }
        $problem = Get-RecordSourceProblem $saved
        if ($problem.Length -eq 0) { $problem = Get-RecordProblem $saved $apps $index }
        if ($problem.Length -gt 0) { Stop-EngineAction -Message $problem }
        Set-RecordPassword $saved $stored
        $apps[$index] = $saved
        Save-RecordConfig $config $apps
        New-EngineResponse -Message 'OK' -Data ([ordered]@{ App = $saved })
    }
}

$script:EngineActions['setAppsInactive'] = {
    param($Request)
    $inactive = (Get-EngineValue $Request.Data 'Inactive' $false) -eq $true
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $apps = Get-RecordList $config 'Apps'
        $rows = Select-RecordRows $apps $Request.Data '변경 대상'
        $now = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ssZ', [System.Globalization.CultureInfo]::InvariantCulture)
        # Only the flag and its time change; settings, records and order stay.
        foreach ($index in $rows) {
            if ($inactive) {
                Set-EngineValue $apps[$index] 'Inactive' $true
                Set-EngineValue $apps[$index] 'InactiveUtc' $now
            }
            else {
                $apps[$index].PSObject.Properties.Remove('Inactive')
                $apps[$index].PSObject.Properties.Remove('InactiveUtc')
            }
        }
        Save-RecordConfig $config $apps
        $done = '개 프로그램을 활성화했습니다.'
        if ($inactive) { $done = '개 프로그램을 비활성으로 옮겼습니다.' }
        New-EngineResponse -Message ([string]$rows.Count + $done) -Data ([ordered]@{ Count = [int]$rows.Count })
    }
}

$script:EngineActions['removeApps'] = {
    param($Request)
    Invoke-EngineLocked {
        # Unfinished work records belong to startup recovery; removing entries under them could
        # leave a journal pointing at the wrong program.
        $journals = Resolve-EnginePath '.updater-transactions'
        if ([System.IO.Directory]::Exists($journals)) {
            foreach ($entry in [System.IO.Directory]::GetFileSystemEntries($journals)) {
                if ([System.IO.Path]::GetFileName($entry) -match '^(txn|move|direct)-') {
                    Stop-EngineAction -Message '끝나지 않은 작업 기록이 있어 지금은 등록을 삭제할 수 없습니다. 프로그램을 다시 시작해 복구를 마친 뒤 다시 시도해주세요.'
                }
            }
        }
        $config = Read-EngineConfig
        $apps = Get-RecordList $config 'Apps'
        $rows = Select-RecordRows $apps $Request.Data '삭제 대상'
        $names = New-Object System.Collections.Generic.List[string]
        foreach ($index in $rows) { $names.Add((Get-RecordText $apps[$index] 'Name')) }
        $kept = New-Object System.Collections.ArrayList
        # Only the registrations go; program folders are not touched.
        for ($i = 0; $i -lt $apps.Count; $i++) { if ($rows -notcontains $i) { [void]$kept.Add($apps[$i]) } }
        Save-RecordConfig $config $kept.ToArray()
        New-EngineResponse -Message '프로그램 등록 설정 삭제 완료' -Data ([ordered]@{
            Removed = [int]$rows.Count; RemovedCount = [int]$rows.Count; RemovedNames = @($names); RemainingCount = [int]$kept.Count })
    }
}

$script:EngineActions['sortAppsByName'] = { param($Request) Invoke-RecordReorder $Request }
$script:EngineActions['moveAppOrder'] = { param($Request) Invoke-RecordReorder $Request }

$script:EngineActions['exportAppSettings'] = {
    param($Request)
    $output = Get-RecordText $Request.Data 'OutputPath'
    if ($output.Length -eq 0) { Stop-EngineAction -Message '백업 파일 경로가 없습니다.' }
    $path = Resolve-EnginePath $output
    $apps = Get-RecordList (Read-EngineConfig) 'Apps'
    $rows = Select-RecordRows $apps $Request.Data '백업 대상'
    # Typed or stored archive passwords never go into a backup.
    $chosen = New-Object System.Collections.ArrayList
    foreach ($index in $rows) { [void]$chosen.Add((Copy-RecordApp $apps[$index] @('ArchivePasswordProtected', 'ArchivePasswordInput'))) }
    $backup = [ordered]@{
        Schema = 'PortableManager.AppSettingsBackup'; Version = 1
        ExportedAtUtc = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ssZ', [System.Globalization.CultureInfo]::InvariantCulture)
        Apps = $chosen.ToArray()
    }
    Write-RecordFile $path (ConvertTo-EngineJson -Value $backup)
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ Count = [int]$chosen.Count; Path = [string]$path })
}

$script:EngineActions['importAppSettings'] = {
    param($Request)
    $path = Resolve-EnginePath (Get-RecordText $Request.Data 'InputPath')
    if ($path.Length -eq 0 -or -not [System.IO.File]::Exists($path)) { Stop-EngineAction -Message '백업 파일을 찾을 수 없습니다.' }
    $backup = $null
    try { $backup = Read-EngineConfig -Path $path } catch { Stop-EngineAction -Message '백업 파일을 읽지 못했습니다(JSON 형식이 아닙니다).' }
    $entries = Get-RecordList $backup 'Apps'
    if ((Get-RecordText $backup 'Schema') -ne 'PortableManager.AppSettingsBackup' -or $entries.Count -eq 0) {
        Stop-EngineAction -Message '프로그램 설정 백업 파일이 아닙니다.'
    }
    $version = 0
    if (-not [int]::TryParse((Get-RecordText $backup 'Version'), [ref]$version) -or $version -gt 1) {
        Stop-EngineAction -Message '이 백업 파일은 더 새로운 형식입니다. Portable Manager를 업데이트한 뒤 다시 시도해주세요.'
    }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $apps = Get-RecordList $config 'Apps'
        $ids = New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase)
        foreach ($app in $apps) { [void]$ids.Add((Get-RecordText $app 'Id')) }
        $added = New-Object System.Collections.ArrayList
        $names = New-Object System.Collections.Generic.List[string]
        $purposes = New-Object System.Collections.Generic.List[string]
        $newIds = New-Object System.Collections.Generic.List[string]
        foreach ($entry in $entries) {
            if ($entry -isnot [System.Management.Automation.PSCustomObject]) { Stop-EngineAction -Message '백업 파일의 프로그램 항목이 올바르지 않습니다.' }
            # Cached version information is reset, so the next check starts fresh.
            $app = Copy-RecordApp $entry (@('ArchivePasswordProtected', 'ArchivePasswordInput') + $script:RecordCacheFields)
            $name = Get-RecordText $app 'Name'
            Set-EngineValue $app 'Name' $name
            # One clash cancels the whole restore.
            $problem = Get-RecordProblem $app ($apps + $added.ToArray())
            if ($problem.Length -gt 0) { Stop-EngineAction -Message ('복원을 모두 취소했습니다. ' + $problem) }
            $id = Get-RecordText $app 'Id'
            if ($id.Length -eq 0 -or -not $ids.Add($id)) {
                $id = [guid]::NewGuid().ToString()
                [void]$ids.Add($id)
                Set-EngineValue $app 'Id' $id
            }
            [void]$added.Add($app)
            $names.Add($name)
            $purposes.Add((Get-RecordPurpose $app))
            $newIds.Add($id)
        }
        Save-RecordConfig $config ($apps + $added.ToArray())
        New-EngineResponse -Message ([string]$added.Count + '개 프로그램 설정을 복원했습니다.') -Data ([ordered]@{
            Count = [int]$added.Count; Names = @($names); Purposes = @($purposes); Ids = @($newIds) })
    }
}

function Get-RecordConfigKey {
    # A fingerprint of what a share review depends on: each entry's identity, list, source and
    # folder, plus DefaultAppDir.
    param($Config)
    $builder = New-Object System.Text.StringBuilder
    [void]$builder.Append((Get-RecordText (Get-EngineValue $Config 'Settings') 'DefaultAppDir')).Append([char]30)
    foreach ($app in (Get-RecordList $Config 'Apps')) {
        $source = Get-RecordSourceType (Get-RecordText $app 'SourceType')
        $sourceId = ''
        if ($source.Length -gt 0) { $sourceId = Get-RecordText $app $script:RecordSourceFields[$source] }
        foreach ($part in @((Get-RecordText $app 'Id'), (Get-RecordPurpose $app), (Get-RecordText $app 'Name'), $source, $sourceId, (Get-RecordText $app 'InstallPath'))) {
            [void]$builder.Append($part).Append([char]31)
        }
        [void]$builder.Append([char]30)
    }
    $sha = [System.Security.Cryptography.SHA256]::Create()
    try { $digest = $sha.ComputeHash($script:EngineUtf8.GetBytes($builder.ToString())) }
    finally { $sha.Dispose() }
    return -join ($digest | ForEach-Object { $_.ToString('x2') })
}

function Test-RecordNameTaken {
    param($Apps, [string]$Purpose, [string]$Name)
    foreach ($app in $Apps) {
        if ($app -is [System.Management.Automation.PSCustomObject] -and (Get-RecordPurpose $app) -eq $Purpose -and (Test-RecordSame (Get-RecordText $app 'Name') $Name)) { return $true }
    }
    return $false
}

function Test-RecordValueSet {
    param($Value)
    if ($null -eq $Value) { return $false }
    if ($Value -is [bool]) { return $Value }
    if ($Value -is [string]) { return $Value.Trim().Length -gt 0 }
    if ($Value -is [array]) { return $Value.Count -gt 0 }
    return $true
}

function Get-RecordShareInspection {
    # Reads a share body against the current config: which programs are new, renamed, already
    # registered or unusable, and where they would go on this PC. Writes nothing. Returns Rows (for
    # the review), Apps (position -> the entry to register), Choices (position -> decision), ConfigKey.
    param($Config, [string]$Json, $Decisions)
    $body = $null
    try { $body = $Json | ConvertFrom-Json } catch { }
    $programs = Get-EngineValue $body 'Programs'
    if ($body -isnot [System.Management.Automation.PSCustomObject] -or (Get-RecordText $body 'Format') -ne 'PortableManager.ProgramShare' -or $programs -isnot [array]) {
        Stop-EngineAction -Message '[SHARE_NOT_SETTINGS] 설정 데이터가 아닙니다.'
    }
    $choices = @{}
    foreach ($decision in @($Decisions)) { if ($null -ne $decision) { $choices[[int](Get-EngineValue $decision 'Position' -1)] = $decision } }
    $apps = Get-RecordList $Config 'Apps'
    $taken = New-Object System.Collections.ArrayList
    foreach ($app in $apps) { [void]$taken.Add($app) }
    $rows = New-Object System.Collections.ArrayList
    $ready = @{}
    for ($p = 0; $p -lt $programs.Count; $p++) {
        $shared = $programs[$p]
        $row = [ordered]@{ Position = $p; Name = ''; SharedName = ''; Purpose = ''; SourceType = ''; Condition = ''; InstallPath = ''
            DownloadFolder = ''; FolderExists = $false; Caution = $false; Status = 'Invalid'; Reason = ''; DuplicateOf = ''; Include = $false
            Hosts = @(); Effects = @(); NeedsInput = @() }
        [void]$rows.Add($row)
        if ($shared -isnot [System.Management.Automation.PSCustomObject]) { $row.Reason = '프로그램 항목의 형식이 올바르지 않습니다.'; continue }
        # Fields that are never shared are dropped on this side too.
        $program = Copy-RecordApp $shared $script:RecordShareExcluded
        $sharedName = Get-RecordText $program 'Name'
        $purpose = Get-RecordPurpose $program
        $source = Get-RecordSourceType (Get-RecordText $program 'SourceType')
        $row.Name = $sharedName; $row.SharedName = $sharedName; $row.Purpose = $purpose; $row.SourceType = Get-RecordText $program 'SourceType'
        $row.Reason = Get-RecordSourceProblem $program
        if ($sharedName.Length -eq 0) { $row.Reason = '프로그램 이름이 없습니다.' }
        if ($row.Reason.Length -gt 0) { continue }
        $row.SourceType = $source
        $sourceId = Get-RecordText $program $script:RecordSourceFields[$source]
        $row.Condition = $script:RecordSourceFields[$source] + ': ' + $sourceId
        $hosts = New-Object System.Collections.ArrayList
        foreach ($pair in @(@('WebsiteAllowedHosts', 'Website 다운로드 허용 서버'), @('FileHorseOfficialAllowedHosts', 'FileHorse 공식 페이지 허용 서버'))) {
            foreach ($hostName in ((Get-RecordText $program $pair[0]) -split '[,;\s]+')) {
                if ($hostName.Length -gt 0) { [void]$hosts.Add([ordered]@{ Host = $hostName; Why = $pair[1] }) }
            }
        }
        $effects = New-Object System.Collections.Generic.List[string]
        foreach ($pair in $script:RecordShareEffects) {
            $value = Get-EngineValue $program $pair[0]
            if (-not (Test-RecordValueSet $value)) { continue }
            if ($value -is [bool]) { $effects.Add($pair[1]) } else { $effects.Add($pair[1] + ': ' + ((@($value) | ForEach-Object { [string]$_ }) -join ', ')) }
        }
        $row.Hosts = @($hosts); $row.Effects = @($effects)
        if ((Get-RecordText $program 'ArchivePasswordMode') -eq 'Stored') { $row.NeedsInput = @('압축 암호') }
        foreach ($app in $apps) {
            if ($app -is [System.Management.Automation.PSCustomObject] -and (Get-RecordPurpose $app) -eq $purpose -and
                (Get-RecordSourceType (Get-RecordText $app 'SourceType')) -eq $source -and (Test-RecordSame (Get-RecordText $app $script:RecordSourceFields[$source]) $sourceId)) {
                $row.Status = 'Duplicate'; $row.DuplicateOf = Get-RecordText $app 'Name'
                break
            }
        }
        if ($row.Status -eq 'Duplicate') { continue }
        # A taken name gets a number: "7-Zip (2)".
        $name = $sharedName
        $n = 2
        while (Test-RecordNameTaken $taken $purpose $name) { $name = $sharedName + ' (' + $n + ')'; $n++ }
        Set-EngineValue $program 'Name' $name
        $row.Name = $name
        $choice = $choices[$p]
        if ($purpose -eq '') {
            $path = Get-RecordText $choice 'InstallPath'
            if ($path.Length -eq 0) { $path = Get-RecordDefaultPath $Config $name }
            Set-EngineValue $program 'InstallPath' $path
            $row.InstallPath = $path
            try {
                $full = Resolve-EnginePath $path
                $row.FolderExists = [System.IO.Directory]::Exists($full)
                $row.Caution = $row.FolderExists -and [System.IO.Directory]::GetFileSystemEntries($full).Length -gt 0
            }
            catch { }
        }
        elseif ($purpose -eq 'Installer') {
            Set-EngineValue $program 'DownloadFolder' 'Installers'
            $row.DownloadFolder = 'Installers'
        }
        $row.Reason = Get-RecordProblem $program $taken.ToArray()
        if ($row.Reason.Length -gt 0) { continue }
        $row.Status = 'New'
        if ($name -cne $sharedName) { $row.Status = 'NameTaken' }
        $row.Include = -not $row.Caution
        if ($null -ne $choice) { $row.Include = (Get-EngineValue $choice 'Include' $false) -eq $true }
        [void]$taken.Add($program)
        $ready[$p] = $program
    }
    return @{ Rows = $rows.ToArray(); Apps = $ready; Choices = $choices; ConfigKey = (Get-RecordConfigKey $Config) }
}

$script:EngineActions['shareExport'] = {
    param($Request)
    $apps = Get-RecordList (Read-EngineConfig) 'Apps'
    $rows = Select-RecordRows $apps $Request.Data '공유 대상'
    $programs = New-Object System.Collections.ArrayList
    $names = New-Object System.Collections.Generic.List[string]
    $skipped = New-Object System.Collections.ArrayList
    $needs = New-Object System.Collections.ArrayList
    $requires = New-Object System.Collections.Generic.List[string]
    foreach ($index in $rows) {
        $name = Get-RecordText $apps[$index] 'Name'
        $problem = Get-RecordSourceProblem $apps[$index]
        if ($problem.Length -gt 0) { [void]$skipped.Add([ordered]@{ Name = $name; Reason = $problem }); continue }
        $program = Copy-RecordApp $apps[$index] $script:RecordShareExcluded
        Set-EngineValue $program 'Name' $name
        # The features a reader must know, by the keys the program uses.
        foreach ($feature in @('PromoteFolder', 'ArchiveDuplicateChoice', 'WebsiteLinkOwnWords', 'PortablePrepare')) {
            if ((Test-RecordValueSet (Get-EngineValue $program $feature)) -and -not $requires.Contains($feature)) { $requires.Add($feature) }
        }
        if ((Get-RecordText $program 'ArchiveDuplicateChoice') -match '(?m)^\s*(asset|installer|package):' -and -not $requires.Contains('ArchiveDuplicateChoiceLayer')) {
            $requires.Add('ArchiveDuplicateChoiceLayer')
        }
        if ((Get-RecordText $program 'ArchivePasswordMode') -eq 'Stored') { [void]$needs.Add([ordered]@{ Name = $name; Input = '압축 암호' }) }
        [void]$programs.Add($program)
        $names.Add($name)
    }
    $json = ''
    if ($programs.Count -gt 0) {
        $json = ConvertTo-EngineJson -Compress -Value ([ordered]@{ Format = 'PortableManager.ProgramShare'; FormatVersion = 1
            MinAppVersion = '1.3.23'; Requires = $requires.ToArray(); Programs = $programs.ToArray() })
    }
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ Json = [string]$json; Count = [int]$programs.Count; Names = @($names)
        Skipped = @($skipped); NeedsInput = @($needs) })
}

$script:EngineActions['shareInspect'] = {
    param($Request)
    $inspection = Get-RecordShareInspection (Read-EngineConfig) (Get-EngineValue $Request.Data 'Json' '') (Get-EngineValue $Request.Data 'Decisions')
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ ConfigKey = [string]$inspection.ConfigKey; Rows = @($inspection.Rows) })
}

$script:EngineActions['shareRegister'] = {
    param($Request)
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $inspection = Get-RecordShareInspection $config (Get-EngineValue $Request.Data 'Json' '') (Get-EngineValue $Request.Data 'Decisions')
        if (-not [string]::Equals($inspection.ConfigKey, (Get-RecordText $Request.Data 'ConfigKey'), [System.StringComparison]::Ordinal)) {
            Stop-EngineAction -Message '[SHARE_LIST_CHANGED] 목록이나 기본 설치 폴더가 바뀌어 등록할 수 없습니다. 설정 데이터를 다시 불러와 확인해 주세요.'
        }
        $added = New-Object System.Collections.ArrayList
        $registered = New-Object System.Collections.ArrayList
        $duplicates = 0
        $notIncluded = 0
        foreach ($row in $inspection.Rows) {
            if ($row.Status -eq 'Duplicate') { $duplicates++ }
            if ($row.Status -ne 'New' -and $row.Status -ne 'NameTaken') { continue }
            # A folder holding files is used only when the user confirmed that very folder.
            $include = $row.Include -and (-not $row.Caution -or (Test-RecordSame (Get-RecordText $inspection.Choices[$row.Position] 'CautionPath') $row.InstallPath))
            if (-not $include) { $notIncluded++; continue }
            $app = $inspection.Apps[$row.Position]
            Set-EngineValue $app 'Id' ([guid]::NewGuid().ToString())
            Add-RecordDefaults $app
            [void]$added.Add($app)
            [void]$registered.Add([ordered]@{ Name = [string]$row.Name; Purpose = [string]$row.Purpose })
        }
        if ($added.Count -eq 0) { Stop-EngineAction -Message '등록할 항목을 고르지 않았습니다.' }
        # One write: every chosen program or none.
        Save-RecordConfig $config ((Get-RecordList $config 'Apps') + $added.ToArray())
        New-EngineResponse -Message ([string]$added.Count + '개 등록') -Data ([ordered]@{
            Registered = @($registered); Duplicates = [int]$duplicates; NotIncluded = [int]$notIncluded })
    }
}

# endregion

# region Checks
# endregion

# region Update
# endregion

# region Moves
# endregion

# region Unpack
# endregion

# region Search
# endregion

# region Website helper
# endregion

# region Scheduler
# endregion
