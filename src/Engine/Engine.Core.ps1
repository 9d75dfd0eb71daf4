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
