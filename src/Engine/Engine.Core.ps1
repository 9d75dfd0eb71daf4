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

# Kinds of records in <root>\.updater-transactions, by file-name prefix ('txn-', 'move-', 'direct-'). The
# regions of those jobs register theirs:
#     $script:EngineRecoveryKinds['txn-'] = { param([string]$Path, $Recovery) ... }
# A handler finishes or undoes what its record describes and deletes the record, so that a recovery stopped
# at any point can run again. $Recovery holds Config (change it and set ConfigChanged = $true to have it
# saved), DirectRepairApps and RecoveryNotices (lists of strings). Progress: Status = the stage, Detail = the
# program name. A record that no handler knows stops the start.
$script:EngineRecoveryKinds = [ordered]@{}

function Get-EngineUpdateCapability {
    # The DEV lock: real installs and updates run only while runtime\ALLOW_REAL_UPDATES.flag exists.
    $flag = [System.IO.Path]::Combine([System.IO.Path]::Combine($script:EngineProjectRoot, 'runtime'), 'ALLOW_REAL_UPDATES.flag')
    if ([System.IO.File]::Exists($flag)) {
        return [ordered]@{ AllowRealUpdates = $true; LockReason = ''; AuthorizationMode = '실제 업데이트 허용 (ALLOW_REAL_UPDATES.flag)' }
    }
    return [ordered]@{
        AllowRealUpdates = $false
        LockReason = 'DEV 실제 업데이트 안전 잠금이 켜져 있습니다. runtime\ALLOW_REAL_UPDATES.flag 파일이 있을 때만 실제 설치와 업데이트를 진행합니다.'
        AuthorizationMode = ''
    }
}

function Get-EngineLogDirData {
    # LogDir as a full path and the raw Settings.LogDir (null when absent), for LogFolderOpener.Remember.
    param($Config)
    $raw = Get-EngineValue (Get-EngineValue $Config 'Settings') 'LogDir' $null
    if ($null -ne $raw) { $raw = [string]$raw }
    return [ordered]@{ LogDir = [string](Get-EngineLogDir $Config); LogDirSetting = $raw }
}

function Get-EngineSettings {
    # config.Settings, added when the file has none.
    param($Config)
    $settings = Get-EngineValue $Config 'Settings'
    if ($null -eq $settings) {
        $settings = New-Object psobject
        Set-EngineValue $Config 'Settings' $settings
    }
    return $settings
}

function ConvertTo-EngineClampedInt {
    param($Value, [int]$Minimum, [int]$Maximum)
    return [int][Math]::Max($Minimum, [Math]::Min($Maximum, [long]$Value))
}

$script:EngineActions['updateCapability'] = {
    param($Request)
    New-EngineResponse -Message 'OK' -Data (Get-EngineUpdateCapability)
}

$script:EngineActions['startupRecovery'] = {
    param($Request)
    Invoke-EngineLocked {
        Write-EngineProgress -Status '시작 전 상태 확인 중'
        $config = Read-EngineConfig
        $recovery = @{
            Config = $config; ConfigChanged = $false
            DirectRepairApps = New-Object System.Collections.Generic.List[string]
            RecoveryNotices = New-Object System.Collections.Generic.List[string]
        }
        $journalDir = [System.IO.Path]::Combine($script:EngineProjectRoot, '.updater-transactions')
        if ([System.IO.Directory]::Exists($journalDir)) {
            $records = @([System.IO.Directory]::GetFiles($journalDir) | Sort-Object)
            foreach ($record in $records) {
                $name = [System.IO.Path]::GetFileName($record)
                $handler = $null
                foreach ($prefix in $script:EngineRecoveryKinds.Keys) {
                    if ($name.StartsWith($prefix, [System.StringComparison]::OrdinalIgnoreCase)) { $handler = $script:EngineRecoveryKinds[$prefix]; break }
                }
                if ($null -eq $handler) {
                    Stop-EngineAction -Message ('중단된 작업 기록을 처리할 수 없습니다: .updater-transactions\' + $name)
                }
                Write-EngineLog ('RECOVER ' + $name)
                & $handler $record $recovery
            }
            if ($recovery.ConfigChanged) { Write-EngineConfig $recovery.Config }
            if (@([System.IO.Directory]::GetFileSystemEntries($journalDir)).Count -eq 0) {
                try { [System.IO.Directory]::Delete($journalDir, $false) } catch { }
            }
        }
        $data = Get-EngineLogDirData $recovery.Config
        $data.UpdateCapability = Get-EngineUpdateCapability
        $data.DirectRepairRequired = ($recovery.DirectRepairApps.Count -gt 0)
        $data.DirectRepairApps = @($recovery.DirectRepairApps.ToArray())
        $data.RecoveryNotices = @($recovery.RecoveryNotices.ToArray())
        New-EngineResponse -Message 'OK' -Data $data
    }
}

$script:EngineActions['saveUiState'] = {
    param($Request)
    $state = Get-EngineValue $Request.Data 'State'
    if ($null -eq $state) { Stop-EngineAction -Message '저장할 창 상태가 없습니다.' }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $settings = Get-EngineSettings $config
        $limits = [ordered]@{
            ManagerWindowWidth = @(980, 7680); ManagerWindowHeight = @(600, 4320)
            ManagerWindowX = @(-32768, 32767); ManagerWindowY = @(-32768, 32767); ManagerWindowDpi = @(96, 480)
        }
        foreach ($key in $limits.Keys) {
            $value = Get-EngineValue $state $key
            if ($null -ne $value) { Set-EngineValue $settings $key (ConvertTo-EngineClampedInt $value $limits[$key][0] $limits[$key][1]) }
        }
        $maximized = Get-EngineValue $state 'ManagerWindowMaximized'
        if ($null -ne $maximized) { Set-EngineValue $settings 'ManagerWindowMaximized' ([string]$maximized -eq 'True') }
        # An empty list means the widths are not known (the manager page was never built): the stored ones stay.
        $widths = Get-EngineValue $state 'ManagerGridColumnWidths'
        if ($null -ne $widths -and @($widths).Count -gt 0) {
            $clamped = @(foreach ($width in $widths) { ConvertTo-EngineClampedInt $width 40 4096 })
            Set-EngineValue $settings 'ManagerGridColumnWidths' $clamped
        }
        Set-EngineValue $settings 'CSharpUiStateVersion' 1
        Write-EngineConfig $config
        New-EngineResponse -Message 'OK'
    }
}

$script:EngineActions['saveHelpFontSize'] = {
    param($Request)
    $tenths = ConvertTo-EngineClampedInt (Get-EngineValue $Request.Data 'Tenths' 110) 90 160
    # A newer request cancels this one; it may still be writing, so the newer one waits briefly for the lock.
    for ($try = 0; $try -lt 40; $try++) {
        if (Enter-EngineMutationLock) { break }
        Assert-EngineNotCancelled
        Start-Sleep -Milliseconds 50
    }
    try {
        Invoke-EngineLocked {
            $config = Read-EngineConfig
            $settings = Get-EngineSettings $config
            Set-EngineValue $settings 'HelpTextFontSizeTenths' $tenths
            Assert-EngineNotCancelled
            Write-EngineConfig $config
            New-EngineResponse -Message 'OK'
        }
    }
    finally { Exit-EngineMutationLock }
}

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

# The GitHub token. Settings keys: GitHubTokenStorage (Windows | Portable; blank = Windows), GitHubTokenProtected
# (Windows: the token protected for the current user), GitHubToken (an old plain value; read and moved, never
# written), GitHubTokenFile (Portable: a file in runtime, not encrypted; a new name for each token, so the
# settings change whenever the token does) and GitHubTokenEnv (the environment variable whose token comes
# first; blank = GITHUB_TOKEN). Get-EngineGitHubToken gives the token GitHub requests use ('' = none).
$script:EngineTokenEnvDefault = 'GITHUB_TOKEN'
$script:EngineWindowsProtectionMissing = '이 PC에서는 Windows 보호 저장을 쓸 수 없습니다. [토큰 저장 방식]에서 포터블 저장을 골라 주세요.'

function Test-EngineWindowsProtection {
    if ([System.Environment]::OSVersion.Platform -ne [System.PlatformID]::Win32NT) { return $false }
    if ($null -eq ('System.Security.Cryptography.ProtectedData' -as [type])) {
        # Windows PowerShell 5.1 has it in System.Security, PowerShell 7 in its own assembly.
        foreach ($assembly in @('System.Security', 'System.Security.Cryptography.ProtectedData')) {
            try { Add-Type -AssemblyName $assembly } catch { }
        }
    }
    return ($null -ne ('System.Security.Cryptography.ProtectedData' -as [type]))
}

function Get-EngineTokenState {
    param($Settings)
    $envName = ([string](Get-EngineValue $Settings 'GitHubTokenEnv' '')).Trim()
    if ($envName.Length -eq 0) { $envName = $script:EngineTokenEnvDefault }
    $envToken = ([string][Environment]::GetEnvironmentVariable($envName)).Trim()
    $blob = ([string](Get-EngineValue $Settings 'GitHubTokenProtected' '')).Trim()
    $plain = ([string](Get-EngineValue $Settings 'GitHubToken' '')).Trim()
    $file = ([string](Get-EngineValue $Settings 'GitHubTokenFile' '')).Trim()
    $state = @{ EnvName = $envName; EnvToken = $envToken; Storage = 'Windows'; Place = ''; Present = $false; Token = ''; File = '' }
    if ($file.Length -gt 0) { $state.File = Resolve-EnginePath $file }
    # As the settings page reads it: Portable only while no protected or plain value is left.
    $portable = ([string](Get-EngineValue $Settings 'GitHubTokenStorage' '')).Trim() -eq 'Portable'
    if ($portable -and $blob.Length -eq 0 -and $plain.Length -eq 0) {
        $state.Storage = 'Portable'
        if ($state.File.Length -gt 0 -and [System.IO.File]::Exists($state.File)) {
            $state.Token = ([System.IO.File]::ReadAllText($state.File, $script:EngineUtf8)).Trim()
            $state.Present = $state.Token.Length -gt 0
            $state.Place = 'File'
        }
    }
    elseif ($blob.Length -gt 0) {
        $state.Present = $true
        $state.Place = 'Protected'
        if (Test-EngineWindowsProtection) {
            try {
                $bytes = [System.Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String($blob), $null,
                    [System.Security.Cryptography.DataProtectionScope]::CurrentUser)
                $state.Token = $script:EngineUtf8.GetString($bytes).Trim()
            }
            catch { $state.Token = '' }
        }
    }
    elseif ($plain.Length -gt 0) {
        $state.Present = $true
        $state.Place = 'Plain'
        $state.Token = $plain
    }
    $state.Readable = $state.Present -and $state.Token.Length -gt 0
    $state.Source = 'None'
    if ($envToken.Length -gt 0) { $state.Source = 'Environment' }
    elseif ($state.Readable) { $state.Source = $state.Storage }
    return $state
}

function Get-EngineGitHubToken {
    param($Settings)
    $state = Get-EngineTokenState $Settings
    if ($state.EnvToken.Length -gt 0) { return $state.EnvToken }
    return $state.Token
}

function New-EngineTokenData {
    param($State)
    return [ordered]@{
        StoredTokenPresent = [bool]$State.Present; StoredTokenReadable = [bool]$State.Readable
        TokenStorage = [string]$State.Storage; TokenSource = [string]$State.Source; TokenEnvName = [string]$State.EnvName
    }
}

function Set-EngineStoredToken {
    # Stores the token in the given storage and empties the other places. Returns the token file that is no
    # longer used, for deleting once the config is saved ('' = none).
    param($Settings, [string]$Storage, [string]$Token)
    $old = ([string](Get-EngineValue $Settings 'GitHubTokenFile' '')).Trim()
    if ($old.Length -gt 0) { $old = Resolve-EnginePath $old }
    if ($Storage -eq 'Windows') {
        if (-not (Test-EngineWindowsProtection)) { Stop-EngineAction -Message $script:EngineWindowsProtectionMissing }
        $bytes = [System.Security.Cryptography.ProtectedData]::Protect($script:EngineUtf8.GetBytes($Token), $null,
            [System.Security.Cryptography.DataProtectionScope]::CurrentUser)
        Set-EngineValue $Settings 'GitHubTokenProtected' ([Convert]::ToBase64String($bytes))
        Set-EngineValue $Settings 'GitHubTokenFile' ''
    }
    else {
        $name = 'github_token_' + [guid]::NewGuid().ToString('N').Substring(0, 12) + '.txt'
        $folder = [System.IO.Path]::Combine($script:EngineProjectRoot, 'runtime')
        [void][System.IO.Directory]::CreateDirectory($folder)
        [System.IO.File]::WriteAllText([System.IO.Path]::Combine($folder, $name), $Token, $script:EngineUtf8)
        Set-EngineValue $Settings 'GitHubTokenFile' ('runtime\' + $name)
        Set-EngineValue $Settings 'GitHubTokenProtected' ''
    }
    Set-EngineValue $Settings 'GitHubToken' ''
    Set-EngineValue $Settings 'GitHubTokenStorage' $Storage
    return $old
}

function Remove-EngineTokenFile {
    param([string]$Path)
    if ($Path.Length -gt 0 -and [System.IO.File]::Exists($Path)) { [System.IO.File]::Delete($Path) }
}

function Test-EngineSettingPath {
    # The path rules of MainDbReader.ResolvePath, without resolving: '' when the value is usable, else why not.
    param([string]$Value)
    if ($Value -match '[\x00-\x1F]') { return '제어 문자가 있습니다' }
    if ($Value -match '[*?]') { return '와일드카드를 쓸 수 없습니다' }
    if ($Value -match '^(\\\\[.?]\\|//[./?]/)') { return '장치 경로는 쓸 수 없습니다' }
    if ($Value -match '^[A-Za-z]:[^\\/]') { return '드라이브 상대 경로는 쓸 수 없습니다' }
    # On Windows a single leading separator means the current drive; elsewhere it is the file system root.
    if ([System.IO.Path]::DirectorySeparatorChar -eq '\' -and $Value -match '^[\\/](?![\\/])') { return '현재 드라이브 기준 경로는 쓸 수 없습니다' }
    $rest = $Value
    if ($Value -match '^[A-Za-z]:') { $rest = $Value.Substring(2) }
    if ($rest -match '[:<>"|]') { return 'Windows에서 허용되지 않는 문자 또는 대체 데이터 스트림 구문이 있습니다' }
    return ''
}

# The keys the settings page sends: its caption (named in messages), then the allowed values (paths: 'Path').
$script:EngineSettingRules = [ordered]@{
    DefaultAppDir = @('기본 설치 폴더', 'Path'); MainDbPath = @('메인 DB', 'Path'); '7ZipPath' = @('7-Zip', 'Path')
    BandizipPath = @('Bandizip', 'Path'); InnounpPath = @('innounp', 'Path'); LessmsiPath = @('lessmsi', 'Path')
    TotalCommanderPath = @('Total Commander', 'Path'); BackupDir = @('백업 위치', 'Path')
    FolderOpenMethod = @('폴더 열기 방식', @('Explorer', 'TC_Running', 'TC_New'))
    Theme = @('테마', @('Normal', 'Dark', 'Blue', 'Pastel'))
    InstallApplyMode = @('설치 반영 방식', @('Direct', 'Safe', 'DirectClean'))
    MakeVersionFolder = @('버전을 폴더로 만들어주기', @(0, 1)); NewProgramCleanInstall = @('설치 동작시 클린 설치', @(0, 1))
    CompletionSound = @('완료 소리', @(0, 1)); CompletionSoundMinCount = @('일정 갯수 이상시에만 재생', @(0, 1))
    GitHubTokenStorage = @('토큰 저장 방식', @('Windows', 'Portable'))
}

function Read-EngineSettingValue {
    # The value to store for one sent key, in the spelling of the allowed value; throws a message naming the field.
    param([string]$Key, $Value)
    $caption = $script:EngineSettingRules[$Key][0]
    $allowed = $script:EngineSettingRules[$Key][1]
    $text = ([string]$Value).Trim()
    if ($allowed -is [string]) {
        if ($Key -eq 'DefaultAppDir' -and $text.Length -eq 0) { Stop-EngineAction -Message ('[' + $caption + '] 값을 비워 둘 수 없습니다.') }
        $problem = Test-EngineSettingPath $text
        if ($problem.Length -gt 0) { Stop-EngineAction -Message ('[' + $caption + '] 경로에 ' + $problem + ': ' + $text) }
        return $text
    }
    foreach ($choice in $allowed) {
        if ($Value -isnot [bool] -and [string]::Equals($text, [string]$choice, [System.StringComparison]::OrdinalIgnoreCase)) { return $choice }
    }
    Stop-EngineAction -Message ('[' + $caption + '] 값이 올바르지 않습니다: ' + $text + ' (' + ($allowed -join ', ') + ' 중 하나)')
}

$script:EngineActions['settingsStatus'] = {
    param($Request)
    $config = Read-EngineConfig
    $data = New-EngineTokenData (Get-EngineTokenState (Get-EngineSettings $config))
    $log = Get-EngineLogDirData $config
    $data.LogDir = $log.LogDir
    $data.LogDirSetting = $log.LogDirSetting
    New-EngineResponse -Message 'OK' -Data $data
}

$script:EngineActions['saveSettings'] = {
    param($Request)
    $sent = Get-EngineValue $Request.Data 'Settings'
    if ($null -eq $sent) { Stop-EngineAction -Message '저장할 설정이 없습니다.' }
    # The bridge puts the token here from PORTABLE_MANAGER_GITHUB_TOKEN_ONCE; it is never written to a file or log.
    $token = ([string](Get-EngineValue $sent 'GitHubToken' '')).Trim()
    if ($token -match '\s') { Stop-EngineAction -Message 'GitHub 토큰에 공백이나 줄바꿈을 넣을 수 없습니다.' }
    # Every value is checked before anything is written.
    $values = [ordered]@{}
    foreach ($key in $script:EngineSettingRules.Keys) {
        $value = Get-EngineValue $sent $key
        if ($null -ne $value) { $values[$key] = Read-EngineSettingValue $key $value }
    }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $settings = Get-EngineSettings $config
        $before = Get-EngineTokenState $settings
        $storage = $before.Storage
        if ($values.Contains('GitHubTokenStorage')) { $storage = $values['GitHubTokenStorage'] }
        foreach ($key in $values.Keys) { Set-EngineValue $settings $key $values[$key] }
        $oldFile = ''
        $note = ''
        if ($token.Length -gt 0) {
            $oldFile = Set-EngineStoredToken $settings $storage $token
            $note = '새 토큰 저장됨'
        }
        elseif ($before.Present -and ($storage -ne $before.Storage -or $before.Place -eq 'Plain')) {
            # The stored token moves to the chosen storage; an old plain value leaves the file too.
            $moving = $storage -ne $before.Storage
            if (-not $before.Readable) {
                Stop-EngineAction -Message '저장된 토큰을 읽을 수 없어 옮기지 못했습니다. [새 토큰]에 다시 입력해 주세요.'
            }
            if ($moving -or (Test-EngineWindowsProtection)) {
                $oldFile = Set-EngineStoredToken $settings $storage $before.Token
                if ($moving) { $note = '저장된 토큰을 ' + $(if ($storage -eq 'Portable') { '포터블 저장' } else { 'Windows 보호 저장' }) + '으로 옮김' }
            }
        }
        Write-EngineConfig $config
        $after = Get-EngineTokenState $settings
        if ($oldFile.Length -gt 0 -and $oldFile -ne $after.File) { try { Remove-EngineTokenFile $oldFile } catch { } }
        if ($token.Length -gt 0 -and $after.Source -eq 'Environment') { $note += ' · 환경 변수 ' + $after.EnvName + '의 토큰을 먼저 사용' }
        Write-EngineLog ('settings saved; token ' + $(if ($token.Length -gt 0) { 'replaced' } else { 'kept' }) + ', storage ' + $after.Storage)
        $data = New-EngineTokenData $after
        $data.TokenChanged = $token.Length -gt 0
        $data.TokenNote = $note
        $data.Theme = [string](Get-EngineValue $settings 'Theme' 'Normal')
        New-EngineResponse -Message 'OK' -Data $data
    }
}

$script:EngineActions['clearStoredToken'] = {
    param($Request)
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $settings = Get-EngineSettings $config
        $file = (Get-EngineTokenState $settings).File
        # Both storages are emptied; GitHubTokenStorage and the environment stay as they are.
        Set-EngineValue $settings 'GitHubTokenProtected' ''
        Set-EngineValue $settings 'GitHubToken' ''
        Set-EngineValue $settings 'GitHubTokenFile' ''
        Write-EngineConfig $config
        Remove-EngineTokenFile $file
        $state = Get-EngineTokenState $settings
        $data = New-EngineTokenData $state
        $data.TokenNote = ''
        if ($state.Source -eq 'Environment') { $data.TokenNote = '환경 변수 ' + $state.EnvName + '의 토큰은 계속 사용합니다.' }
        New-EngineResponse -Message 'OK' -Data $data
    }
}

$script:EngineActions['openLogFolder'] = {
    param($Request)
    # The folder is made here; the program opens it.
    $data = Get-EngineLogDirData (Read-EngineConfig)
    [void][System.IO.Directory]::CreateDirectory($data.LogDir)
    New-EngineResponse -Message 'OK' -Data $data
}

$script:EngineActions['githubAuthCheck'] = {
    param($Request)
    $state = Get-EngineTokenState (Get-EngineSettings (Read-EngineConfig))
    $token = $state.EnvToken
    if ($token.Length -eq 0) { $token = $state.Token }
    $data = [ordered]@{
        StoredPresent = [bool]$state.Present; StoredReadable = [bool]$state.Readable; Storage = [string]$state.Storage
        Source = [string]$state.Source; EnvName = [string]$state.EnvName; Status = ''; HttpStatus = 0
        Limit = [long]-1; Remaining = [long]-1; ResetUnix = [long]-1; CheckedUnix = [long][DateTimeOffset]::UtcNow.ToUnixTimeSeconds()
        RetryAfterSeconds = 0; NetworkDetail = ''; LimitProblem = ''; Login = ''
    }
    # One request with the token the version checks use: its user (login, and the core limit in the headers),
    # or without a token the unauthenticated core limit.
    $uri = 'https://api.github.com/rate_limit'
    if ($token.Length -gt 0) { $uri = 'https://api.github.com/user' }
    $problem = ''
    try { $reply = Invoke-EngineWebRequest -Uri $uri -Token $token -TimeoutSec 30 }
    catch {
        $exception = $_.Exception
        while ($null -ne $exception -and $exception -isnot [System.Net.WebException]) { $exception = $exception.InnerException }
        $data.NetworkDetail = $(if ($null -ne $exception) { [string]$exception.Status } else { 'Unknown' })
        $problem = 'Network'
        $reply = $null
    }
    if ($null -ne $reply) {
        $status = [int]$reply.StatusCode
        $data.HttpStatus = $status
        $headers = $reply.Headers
        $number = [long]0
        if ([long]::TryParse([string]$headers['X-RateLimit-Limit'], [ref]$number)) { $data.Limit = $number }
        if ([long]::TryParse([string]$headers['X-RateLimit-Remaining'], [ref]$number)) { $data.Remaining = $number }
        if ([long]::TryParse([string]$headers['X-RateLimit-Reset'], [ref]$number)) { $data.ResetUnix = $number }
        if ([long]::TryParse([string]$headers['Retry-After'], [ref]$number)) { $data.RetryAfterSeconds = [int]$number }
        $body = $null
        try { $body = ([string]$reply.Text) | ConvertFrom-Json } catch { }
        $core = Get-EngineValue (Get-EngineValue $body 'resources') 'core'
        if ($status -eq 200 -and $null -ne $core) {
            $data.Limit = [long](Get-EngineValue $core 'limit' $data.Limit)
            $data.Remaining = [long](Get-EngineValue $core 'remaining' $data.Remaining)
            $data.ResetUnix = [long](Get-EngineValue $core 'reset' $data.ResetUnix)
        }
        if ($status -eq 200) { $data.Login = [string](Get-EngineValue $body 'login' '') }
        $message = [string](Get-EngineValue $body 'message' '')
        if ($status -eq 200) { $problem = '' }
        elseif ($status -eq 401 -and $token.Length -gt 0) { $problem = 'AuthFailed' }
        elseif (($status -eq 403 -or $status -eq 429) -and ($data.RetryAfterSeconds -gt 0 -or $message -match 'secondary rate limit')) { $problem = 'TemporaryLimit' }
        elseif (($status -eq 403 -or $status -eq 429) -and $data.Remaining -eq 0) { $problem = 'RateLimited' }
        elseif ($status -eq 429) { $problem = 'TemporaryLimit' }
        elseif ($status -eq 403) { $problem = 'Restricted' }
        else { $problem = 'Unknown' }
    }
    if ($token.Length -eq 0) {
        # No token to check: the answer is about the unauthenticated limit.
        $data.Status = $(if ($state.Present -and -not $state.Readable) { 'Unreadable' } else { 'NoToken' })
        $data.LimitProblem = $problem
    }
    elseif ($problem.Length -eq 0) { $data.Status = 'Authenticated' }
    else { $data.Status = $problem }
    Write-EngineLog ('GitHub auth check: ' + $data.Status + ' HTTP ' + $data.HttpStatus + ' source ' + $data.Source)
    New-EngineResponse -Message 'OK' -Data $data
}

# endregion

# region Records
# endregion

# region Checks
# checkVersions, versionTest, verifyApp, websiteLinkCandidates and websiteLinkProbe, and what they share
# with the update path: Resolve-EngineSource reads an app entry's source (all eight kinds) and returns
# its latest version and the files the rules pick; Compare-EngineVersion orders versions as the C#
# CompareUpdaterVersions does; Read-EngineMainDb reads the main DB ({programs:[{name,version}]}).
# None of these actions writes config.json. Every request goes through Invoke-EngineWebRequest.

function Compare-EngineVersion {
    # -1 / 0 / 1, or $null when either side cannot be parsed (VersionCheckService.CompareUpdaterVersions).
    param([string]$Left, [string]$Right)
    $pattern = '^\s*[vV]?([0-9]+(?:\.[0-9]+){0,3})(?:\s*,?\s*(?:(?i:build)\s*[.:]?\s*(?<build>[0-9]{1,6})|\(\s*(?i:build)\s*[.:]?\s*(?<build>[0-9]{1,6})\s*\)))?(?:-([0-9A-Za-z.-]+)|(?:[._]|\s+)?((?i:alpha|beta|rc|preview|pre)(?:[._ -]?[0-9]+)?))?(?:\s+(?i:Rev)\s*([0-9]{1,9}))?(?:\+[0-9A-Za-z.-]+)?\s*$'
    $a = [regex]::Match($Left.Replace([char]0xA0, ' '), $pattern)
    $b = [regex]::Match($Right.Replace([char]0xA0, ' '), $pattern)
    if (-not $a.Success -or -not $b.Success) { return $null }
    $ac = @($a.Groups[1].Value.Split('.'))
    $bc = @($b.Groups[1].Value.Split('.'))
    for ($i = 0; $i -lt 4; $i++) {
        $x = [long]0; $y = [long]0
        if ($i -lt $ac.Count -and -not [long]::TryParse($ac[$i], [ref]$x)) { return $null }
        if ($i -lt $bc.Count -and -not [long]::TryParse($bc[$i], [ref]$y)) { return $null }
        if ($x -lt $y) { return -1 }
        if ($x -gt $y) { return 1 }
    }
    $aBuild = [long]0; $bBuild = [long]0
    if ($a.Groups['build'].Success) { [void][long]::TryParse($a.Groups['build'].Value, [ref]$aBuild) }
    if ($b.Groups['build'].Success) { [void][long]::TryParse($b.Groups['build'].Value, [ref]$bBuild) }
    if ($aBuild -ne $bBuild) { if ($aBuild -lt $bBuild) { return -1 } else { return 1 } }
    $aPre = $a.Groups[3].Value; if ($a.Groups[2].Success) { $aPre = $a.Groups[2].Value }
    $bPre = $b.Groups[3].Value; if ($b.Groups[2].Success) { $bPre = $b.Groups[2].Value }
    $aRev = [long]0; $bRev = [long]0
    if ($a.Groups[4].Success) { [void][long]::TryParse($a.Groups[4].Value, [ref]$aRev) }
    if ($b.Groups[4].Success) { [void][long]::TryParse($b.Groups[4].Value, [ref]$bRev) }
    $revision = 0
    if ($aRev -lt $bRev) { $revision = -1 } elseif ($aRev -gt $bRev) { $revision = 1 }
    $aHas = $aPre.Trim().Length -gt 0
    $bHas = $bPre.Trim().Length -gt 0
    if (-not $aHas -and -not $bHas) { return $revision }
    if (-not $aHas) { return 1 }
    if (-not $bHas) { return -1 }
    $ar = @([regex]::Matches($aPre, '[0-9]+|[A-Za-z]+') | ForEach-Object { $_.Value })
    $br = @([regex]::Matches($bPre, '[0-9]+|[A-Za-z]+') | ForEach-Object { $_.Value })
    for ($k = 0; $k -lt [Math]::Max($ar.Count, $br.Count); $k++) {
        if ($k -ge $ar.Count) { return -1 }
        if ($k -ge $br.Count) { return 1 }
        $xv = [long]0; $yv = [long]0
        $xn = [long]::TryParse($ar[$k], [ref]$xv)
        $yn = [long]::TryParse($br[$k], [ref]$yv)
        if ($xn -and $yn) {
            if ($xv -lt $yv) { return -1 }
            if ($xv -gt $yv) { return 1 }
            continue
        }
        if ($xn) { return -1 }
        if ($yn) { return 1 }
        $cmp = [string]::Compare($ar[$k], $br[$k], [StringComparison]::OrdinalIgnoreCase)
        if ($cmp -lt 0) { return -1 }
        if ($cmp -gt 0) { return 1 }
    }
    return $revision
}

function Get-EngineVersionStatus {
    # The C# fallback BuildVersionCheckStatus: 버전 없음 / 설치 필요 / 업데이트 확인 / 최신.
    param([string]$Current, [string]$Latest)
    $c = $Current.Trim(); $l = $Latest.Trim()
    if ($l.Length -eq 0) { return '버전 없음' }
    if ($c.Length -eq 0) { return '설치 필요' }
    $comparison = Compare-EngineVersion $c $l
    if ($null -ne $comparison) {
        if ($comparison -lt 0) { return '업데이트 확인' }
        return '최신'
    }
    if ([string]::Equals($c.TrimStart('v', 'V'), $l.TrimStart('v', 'V'), [StringComparison]::OrdinalIgnoreCase)) { return '최신' }
    return '업데이트 확인'
}

function Test-EnginePreRelease {
    # A version or file name marked as a test build (beta, rc1, Dev Test, nightly, ...).
    param([string]$Text)
    return [regex]::IsMatch($Text, '(?i)(?<![a-z])(alpha|beta|rc|pre|preview|dev|test|nightly|canary|snapshot)(?![a-z])')
}

function Test-EngineVersionRange {
    # VersionRange: "6" (the 6 series), "6.4", "6.x", "6~7". A blank or unreadable range limits nothing.
    param([string]$Version, [string]$Range)
    $form = '(?i)^v?([0-9]{1,9}(?:\.[0-9]{1,9}){0,3})(?:\.(?:x|\*))?(?:\s*~\s*v?([0-9]{1,9}(?:\.[0-9]{1,9}){0,3})(?:\.(?:x|\*))?)?$'
    $bounds = [regex]::Match($Range.Trim(), $form)
    if (-not $bounds.Success) { return $true }
    $core = [regex]::Match($Version, '[0-9]+(?:\.[0-9]+)*')
    if (-not $core.Success) { return $false }
    $parts = @($core.Value.Split('.') | ForEach-Object { [long]$_ })
    $upper = $bounds.Groups[1].Value
    if ($bounds.Groups[2].Success) { $upper = $bounds.Groups[2].Value }
    foreach ($pair in @(@($bounds.Groups[1].Value, 1), @($upper, -1))) {
        $limit = @($pair[0].Split('.') | ForEach-Object { [long]$_ })
        $order = 0
        for ($i = 0; $i -lt $limit.Count -and $order -eq 0; $i++) {
            $x = [long]0
            if ($i -lt $parts.Count) { $x = $parts[$i] }
            if ($x -lt $limit[$i]) { $order = -1 } elseif ($x -gt $limit[$i]) { $order = 1 }
        }
        if ($order -eq (-1 * $pair[1])) { return $false }
    }
    return $true
}

function Test-EngineFlag {
    param($Value)
    if ($Value -is [bool]) { return $Value }
    return @('true', '1', 'yes', 'on') -contains ([string]$Value).Trim().ToLowerInvariant()
}

function Get-EngineText {
    # A trimmed string key of an app entry.
    param($App, [string]$Name, [string]$Default = '')
    return ([string](Get-EngineValue $App $Name $Default)).Trim()
}

function Get-EngineList {
    # A key's value as an array: a list stays a list, one value becomes a one-item list, none is empty.
    param($Object, [string]$Name)
    $value = Get-EngineValue $Object $Name $null
    if ($null -eq $value) { return , @() }
    return , @($value)
}

function Test-EngineWildcard {
    # WildcardRuleBuilder.Matches: the whole name, case-insensitive, "*" any run, "?" one character.
    param([string]$Rule, [string]$Name)
    if ($Rule.Trim().Length -eq 0) { return $false }
    $pattern = '^' + [regex]::Escape($Rule.Trim()).Replace('\*', '.*').Replace('\?', '.') + '$'
    return [regex]::IsMatch($Name.Trim(), $pattern, 'IgnoreCase, CultureInvariant')
}

function Get-EngineWholeMatch {
    # The rule's first match when it covers the whole text (case-insensitive, as the C# builder
    # matches), else $null. A broken rule stops the action.
    param([string]$Pattern, [string]$Text)
    try { $match = [regex]::Match($Text, $Pattern.Trim(), 'IgnoreCase, CultureInvariant') }
    catch { Stop-EngineAction -Message ('규칙이 올바른 정규식이 아닙니다: ' + $Pattern) }
    if ($match.Success -and $match.Index -eq 0 -and $match.Length -eq $Text.Length) { return $match }
    return $null
}

function Get-EngineMatchVersion {
    # The (?<version>) group of a match, else its first group, else ''.
    param($Match)
    if ($null -eq $Match -or -not $Match.Success) { return '' }
    if ($Match.Groups['version'].Success) { return $Match.Groups['version'].Value.Trim() }
    if ($Match.Groups.Count -gt 1 -and $Match.Groups[1].Success) { return $Match.Groups[1].Value.Trim() }
    return ''
}

function Get-EngineFileNameVersion {
    # The first dotted number of a file name that is a version (WebsiteSelectorBuilder.TryFileNameVersion):
    # not a platform tag (win64.1.2 gives 1.2), not the 7 of .7z, not a fragment after a bare number.
    param([string]$Text)
    $work = [regex]::Replace($Text, '%[0-9A-Fa-f]{2}', '%__')
    foreach ($match in [regex]::Matches($work, '(?<![0-9])[0-9]+(?:\.[0-9]+)+')) {
        $start = $match.Index
        $parts = @($match.Value.Split('.'))
        if ($parts[$parts.Count - 1] -eq '7' -and [regex]::IsMatch($work.Substring($match.Index + $match.Length), '^[zZ](?![A-Za-z0-9])')) {
            if ($parts.Count -lt 3) { continue }
            $parts = @($parts[0..($parts.Count - 2)])
        }
        if ([regex]::IsMatch($work.Substring(0, $start) + $parts[0], '(?i)(?:^|[^a-z0-9])(?:x86[-_]64|x64|x86|x32|amd64|arm64|arm32|aarch64|win64|win32|i[3-6]86|ia32|ia64)$')) {
            if ($parts.Count -lt 3) { continue }
            $start += $parts[0].Length + 1
            $parts = @($parts[1..($parts.Count - 1)])
        }
        elseif ($start -gt 0 -and $work[$start - 1] -eq '.') {
            $previous = [regex]::Match($work.Substring(0, $start - 1), '[A-Za-z0-9]*$').Value
            if ($previous.Length -gt 0 -and $previous -cnotmatch '[A-Za-z]') { continue }
        }
        return ($parts -join '.')
    }
    return ''
}

function Get-EngineTagVersion {
    # A release tag as a version: "v2.5.0" gives 2.5.0; a tag with words keeps its first version.
    param([string]$Tag)
    $tag = $Tag.Trim()
    if ($tag -match '^[vV](?=[0-9])') { return $tag.Substring(1) }
    if ($tag -match '^[0-9]') { return $tag }
    $found = [regex]::Match($tag, '(?<![0-9])[0-9]+(?:\.[0-9]+)+(?:-[0-9A-Za-z.]+)?')
    if ($found.Success) { return $found.Value }
    return $tag
}

function Get-EngineHttpReason {
    param([int]$Code)
    switch ($Code) {
        400 { return 'Bad Request' }
        401 { return 'Unauthorized' }
        403 { return 'Forbidden' }
        404 { return 'Not Found' }
        410 { return 'Gone' }
        429 { return 'Too Many Requests' }
        500 { return 'Internal Server Error' }
        502 { return 'Bad Gateway' }
        503 { return 'Service Unavailable' }
    }
    return ''
}

$script:EngineSourceToken = $null

function Invoke-EngineSourceRequest {
    # One GET for a source read. Anything but 2xx stops with "<What> 읽기 실패: HTTP 403 Forbidden …".
    param([string]$Url, [string]$What, [hashtable]$Headers = @{}, [switch]$AllowMissing)
    Assert-EngineNotCancelled
    # The effective GitHub token, read once; the web path hands it to GitHub's hosts only.
    if ($null -eq $script:EngineSourceToken) {
        $script:EngineSourceToken = ''
        try { $script:EngineSourceToken = [string](Get-EngineGitHubToken (Get-EngineValue (Read-EngineConfig) 'Settings')) } catch { }
    }
    try { $response = Invoke-EngineWebRequest -Uri $Url -Headers $Headers -Token $script:EngineSourceToken }
    catch {
        Stop-EngineAction -Message ($What + ' 읽기 실패: 서버에 연결하지 못했습니다 (' + ([Uri]$Url).Host + '): ' + $_.Exception.Message)
    }
    $code = [int]$response.StatusCode
    if ($code -ge 200 -and $code -le 299) { return $response }
    if ($AllowMissing -and $code -eq 404) { return $null }
    $detail = ''
    if ([string]$response.Text -match '^\s*\{') {
        try { $detail = [string](Get-EngineValue ($response.Text | ConvertFrom-Json) 'message' '') } catch { }
    }
    $text = $What + ' 읽기 실패: HTTP ' + $code + ' ' + (Get-EngineHttpReason $code)
    if ($detail.Length -gt 0) { $text += ' - ' + $detail }
    Stop-EngineAction -Message ($text.TrimEnd() + ' (' + $Url + ')')
}

function Invoke-EngineSourceJson {
    param([string]$Url, [string]$What, [switch]$AllowMissing)
    $response = Invoke-EngineSourceRequest -Url $Url -What $What -Headers @{ Accept = 'application/vnd.github+json, application/json' } -AllowMissing:$AllowMissing
    if ($null -eq $response) { return $null }
    try { return , ([string]$response.Text | ConvertFrom-Json) }
    catch { Stop-EngineAction -Message ($What + ' 읽기 실패: 응답이 JSON이 아닙니다 (' + $Url + ')') }
}

function ConvertTo-EnginePageText {
    # A page's visible text: scripts and styles dropped, block ends as line breaks, entities decoded.
    param([string]$Html)
    $text = [regex]::Replace($Html, '(?is)<(script|style|noscript|template)\b.*?</\1\s*>', ' ')
    $text = [regex]::Replace($text, '(?is)<!--.*?-->', ' ')
    $text = [regex]::Replace($text, '(?i)<br\s*/?>|</(p|div|li|tr|h[1-6]|table|ul|ol|section|article|header|footer|pre|title)\s*>', "`n")
    $text = [regex]::Replace($text, '(?s)<[^>]*>', ' ')
    $text = [System.Net.WebUtility]::HtmlDecode($text)
    $lines = New-Object System.Collections.Generic.List[string]
    foreach ($line in $text.Split("`n")) {
        $clean = [regex]::Replace($line, '[\s\u00A0]+', ' ').Trim()
        if ($clean.Length -gt 0) { $lines.Add($clean) }
    }
    return ($lines -join "`n")
}

function Get-EngineAllowedHosts {
    # The page host plus a ';' list of hosts, lower case, without repeats.
    param([string]$PageUrl, [string]$Extra)
    $hosts = New-Object System.Collections.Generic.List[string]
    $all = @()
    if ($PageUrl.Length -gt 0) { $all += ([Uri]$PageUrl).Host }
    $all += $Extra.Split(';')
    foreach ($name in $all) {
        $value = ([string]$name).Trim().ToLowerInvariant()
        if ($value.Length -gt 0 -and -not $hosts.Contains($value)) { $hosts.Add($value) }
    }
    return , $hosts.ToArray()
}

function Test-EngineInternalHost {
    # IP literals and internal names are never download hosts (WebsiteHostInput).
    param([string]$HostName)
    $name = $HostName.Trim().TrimEnd('.').ToLowerInvariant()
    $address = $null
    if ([System.Net.IPAddress]::TryParse($name.Trim('[', ']'), [ref]$address)) { return $true }
    if ($name -eq 'localhost' -or $name.IndexOf('.') -lt 0) { return $true }
    return [regex]::IsMatch($name, '\.(local|localhost|internal|intranet|lan|home|corp)$')
}

function Get-EnginePageLinks {
    # The page's <a href> links as link-picker candidates (WebsiteLinkCandidate), one per address.
    param([string]$Html, [string]$BaseUrl, [string[]]$AllowedHosts)
    $base = [Uri]$BaseUrl
    $byHref = @{}
    $list = New-Object System.Collections.Generic.List[object]
    $pattern = '(?is)<a\b([^>]*?)\bhref\s*=\s*(?:"([^"]*)"|''([^'']*)''|([^\s>]+))([^>]*)>(.*?)</a\s*>'
    foreach ($match in [regex]::Matches($Html, $pattern)) {
        $raw = $match.Groups[2].Value + $match.Groups[3].Value + $match.Groups[4].Value
        $raw = [System.Net.WebUtility]::HtmlDecode($raw).Trim()
        if ($raw.Length -eq 0 -or $raw.StartsWith('#')) { continue }
        $uri = $null
        if (-not [Uri]::TryCreate($base, $raw, [ref]$uri)) { continue }
        if ($uri.Scheme -ne 'http' -and $uri.Scheme -ne 'https') { continue }
        $href = $uri.AbsoluteUri
        $text = [regex]::Replace([System.Net.WebUtility]::HtmlDecode([regex]::Replace($match.Groups[6].Value, '(?s)<[^>]*>', ' ')), '\s+', ' ').Trim()
        if ($byHref.ContainsKey($href)) {
            $known = $byHref[$href]
            if ($text.Length -gt 0 -and -not $known.Texts.Contains($text)) { $known.Texts.Add($text) }
            continue
        }
        $hostName = $uri.Host.ToLowerInvariant()
        $reason = ''
        if (Test-EngineInternalHost $hostName) { $reason = 'IP 주소 또는 내부 주소' }
        elseif ($AllowedHosts -notcontains $hostName) { $reason = '허용 호스트가 아님' }
        $segment = [Uri]::UnescapeDataString($uri.AbsolutePath.Substring($uri.AbsolutePath.LastIndexOf('/') + 1))
        $pathFile = ''
        if ($segment -match '\.[A-Za-z0-9]{1,5}$' -and $segment -notmatch '(?i)\.(html?|php\d?|aspx?|jsp|cgi|shtml)$') { $pathFile = $segment }
        $query = $uri.Query.TrimStart('?')
        $queryParam = ''; $queryFile = ''
        foreach ($pair in $query.Split('&')) {
            $equals = $pair.IndexOf('=')
            if ($equals -le 0) { continue }
            $value = [Uri]::UnescapeDataString($pair.Substring($equals + 1).Replace('+', ' '))
            if ($value -match '^[^/\\?*]+\.(zip|7z|rar|exe|msi|msix|msixbundle|appx|cab|tar|gz|tgz|xz|bz2|zst|iso|dmg|pkg|deb|rpm|apk|jar|nupkg)$') {
                $queryParam = $pair.Substring(0, $equals); $queryFile = $value
                break
            }
        }
        $fileName = ''; $fileSource = 'none'
        if ($pathFile.Length -gt 0) { $fileName = $pathFile; $fileSource = 'path' }
        elseif ($queryFile.Length -gt 0) { $fileName = $queryFile; $fileSource = 'query' }
        $texts = New-Object System.Collections.Generic.List[string]
        if ($text.Length -gt 0) { $texts.Add($text) }
        $candidate = [ordered]@{
            Index = [int]$list.Count; Href = $href; Host = $hostName; Allowed = ($reason.Length -eq 0); RejectReason = $reason
            Text = $text; Texts = $texts; PathFileName = $pathFile; QueryFileParam = $queryParam; QueryFileName = $queryFile
            FileName = $fileName; FileNameSource = $fileSource; Query = $query
        }
        $byHref[$href] = $candidate
        $list.Add($candidate)
    }
    foreach ($candidate in $list) { $candidate.Texts = @($candidate.Texts.ToArray()) }
    return , $list.ToArray()
}

function Get-EngineVersionOrder {
    # Items that carry a Version, newest first; versions that cannot be compared go last, in order.
    param([object[]]$Items)
    $sorted = New-Object System.Collections.Generic.List[object]
    foreach ($item in $Items) {
        $at = $sorted.Count
        $comparable = $null -ne (Compare-EngineVersion ([string]$item.Version) ([string]$item.Version))
        for ($i = 0; $i -lt $sorted.Count; $i++) {
            $order = Compare-EngineVersion ([string]$item.Version) ([string]$sorted[$i].Version)
            if ($null -ne $order -and $order -gt 0) { $at = $i; break }
            if ($null -eq $order -and $comparable -and $null -eq (Compare-EngineVersion ([string]$sorted[$i].Version) '0')) { $at = $i; break }
        }
        $sorted.Insert($at, $item)
    }
    return , $sorted.ToArray()
}

function New-EngineSourceResult {
    return [ordered]@{
        Version = ''; Evidence = ''; Assets = (New-Object System.Collections.Generic.List[object]); AssetError = ''
        Notes = (New-Object System.Collections.Generic.List[string]); PageText = ''; ReleaseId = ''; Held = $false
    }
}

function Add-EngineSourceAsset {
    param($Result, [string]$Name, [string]$Url, [long]$Size = -1, [string]$Sha256 = '')
    $Result.Assets.Add([ordered]@{ Name = $Name; Url = $Url; Size = $Size; Sha256 = $Sha256 })
}

function Get-EngineUrlFileName {
    param([string]$Url)
    $path = ([Uri]$Url).AbsolutePath
    return [Uri]::UnescapeDataString($path.Substring($path.LastIndexOf('/') + 1))
}

function ConvertTo-EngineUrlPath {
    # A folder path ("KeePass 2.x/2.57") with each part escaped for a URL.
    param([string]$Path)
    $parts = @($Path.Replace('\', '/').Split('/') | Where-Object { $_.Length -gt 0 } | ForEach-Object { [Uri]::EscapeDataString($_) })
    return ($parts -join '/')
}

function Resolve-EngineSource {
    # The latest version of an app entry's source and the files its rules pick (Assets: Name, Url, Size,
    # Sha256). A source that cannot be read stops with the reason; a version without a file to download
    # leaves AssetError. Held = the latest version is outside VersionRange (not for Website, whose rules
    # pick inside the range). Nothing is downloaded.
    param($App, [switch]$NeedAsset)
    $kind = Get-EngineText $App 'SourceType' 'GitHub'
    if ($kind.Length -eq 0) { $kind = 'GitHub' }
    $result = New-EngineSourceResult
    switch ($kind) {
        'GitHub' { Resolve-EngineGitHubSource -App $App -Result $result }
        'WinGet' { Resolve-EngineWinGetSource -App $App -Result $result }
        'Scoop' { Resolve-EngineScoopSource -App $App -Result $result }
        'PortableApps' { Resolve-EnginePortableAppsSource -App $App -Result $result }
        'SourceForge' { Resolve-EngineSourceForgeSource -App $App -Result $result }
        'Website' { Resolve-EngineWebsiteSource -App $App -Result $result -NeedLink ([bool]$NeedAsset) }
        'FileHorse' { Resolve-EngineFileHorseSource -App $App -Result $result -NeedLink ([bool]$NeedAsset) }
        'Chocolatey' { Resolve-EngineChocolateySource -App $App -Result $result }
        default { Stop-EngineAction -Message ('알 수 없는 출처 종류입니다: ' + $kind) }
    }
    $range = Get-EngineText $App 'VersionRange'
    if ($kind -ne 'Website' -and $range.Length -gt 0 -and $result.Version.Length -gt 0 -and -not (Test-EngineVersionRange $result.Version $range)) {
        $result.Held = $true
        $result.Notes.Add('최신 버전 ' + $result.Version + '이(가) 버전 범위(' + $range + ') 밖이라 업데이트하지 않고 보류합니다.')
    }
    if ($NeedAsset -and $result.Version.Length -gt 0 -and $result.Assets.Count -eq 0 -and $result.AssetError.Length -eq 0) {
        $result.AssetError = '규칙에 맞는 받을 파일을 찾지 못했습니다.'
    }
    return $result
}

function Get-EngineGitHubRepo {
    # owner/repo from "owner/repo", a github.com address or "owner/repo.git"; '' when it is neither.
    param([string]$Value)
    $text = [regex]::Replace($Value.Trim(), '^(?i)(?:https?://)?(?:www\.)?github\.com/', '')
    $text = $text.Split([char[]]@('?', '#'))[0].Trim('/')
    $parts = @($text.Split('/'))
    if ($parts.Count -lt 2 -or $parts[0].Length -eq 0 -or $parts[1].Length -eq 0 -or $text -match '^[A-Za-z][A-Za-z0-9+.-]*:') { return '' }
    return $parts[0] + '/' + [regex]::Replace($parts[1], '(?i)\.git$', '')
}

function Get-EngineAssetVersion {
    # The version in a file name: the VersionRegex capture when the app has one, else the name's version.
    param($App, [string]$Name)
    $rule = Get-EngineText $App 'VersionRegex'
    if ($rule.Length -eq 0) { return Get-EngineFileNameVersion $Name }
    try { $match = [regex]::Match($Name, $rule, 'IgnoreCase, CultureInvariant') }
    catch { Stop-EngineAction -Message ('버전 읽기 규칙이 올바른 정규식이 아닙니다: ' + $rule) }
    return Get-EngineMatchVersion $match
}

function Select-EngineAssets {
    # One file per AssetRegex rule (wildcard or regex), files matching ExcludeRegex left out. Several
    # files for one rule: the highest file-name version with SelectHighestAssetVersion, else the first.
    param($App, [object[]]$Assets, $Result)
    $rules = New-Object System.Collections.Generic.List[string]
    foreach ($value in (Get-EngineList $App 'AssetRegex')) {
        $rule = ([string]$value).Trim()
        if ($rule.Length -gt 0) { $rules.Add($rule) }
    }
    $regexMode = (Get-EngineText $App 'AssetPatternMode' 'Wildcard') -eq 'Regex'
    $exclude = Get-EngineText $App 'ExcludeRegex'
    $highest = Test-EngineFlag (Get-EngineValue $App 'SelectHighestAssetVersion' $false)
    $pool = New-Object System.Collections.Generic.List[object]
    foreach ($asset in $Assets) {
        $excluded = $false
        if ($exclude.Length -gt 0) {
            try { $excluded = [regex]::IsMatch($asset.Name, $exclude, 'IgnoreCase, CultureInvariant') }
            catch { Stop-EngineAction -Message ('제외할 파일 규칙이 올바른 정규식이 아닙니다: ' + $exclude) }
        }
        if (-not $excluded) { $pool.Add($asset) }
    }
    if ($rules.Count -eq 0) {
        if ($pool.Count -eq 1) { $Result.Assets.Add($pool[0]) }
        else { $Result.AssetError = '파일 선택 규칙이 없습니다 (후보 파일 ' + $pool.Count + '개).' }
        return
    }
    $chosen = New-Object System.Collections.Generic.List[object]
    foreach ($rule in $rules) {
        $hits = New-Object System.Collections.Generic.List[object]
        foreach ($asset in $pool) {
            $hit = $false
            if ($regexMode) {
                try { $hit = [regex]::IsMatch($asset.Name, $rule, 'IgnoreCase, CultureInvariant') }
                catch { Stop-EngineAction -Message ('파일 선택 규칙이 올바른 정규식이 아닙니다: ' + $rule) }
            }
            else { $hit = Test-EngineWildcard $rule $asset.Name }
            if ($hit) { $hits.Add($asset) }
        }
        if ($hits.Count -eq 0) {
            $Result.AssetError = "파일 선택 규칙 '" + $rule + "'에 맞는 파일이 없습니다."
            return
        }
        $pick = $hits[0]
        if ($hits.Count -gt 1 -and $highest) {
            $ranked = @(foreach ($hit in $hits) { [ordered]@{ Version = (Get-EngineAssetVersion $App $hit.Name); Asset = $hit } })
            $pick = (Get-EngineVersionOrder $ranked)[0].Asset
        }
        elseif ($hits.Count -gt 1) {
            $Result.Notes.Add("파일 선택 규칙 '" + $rule + "'에 맞는 파일이 " + $hits.Count + '개라 첫 번째 파일을 골랐습니다: ' + $pick.Name)
        }
        if (-not $chosen.Contains($pick)) { $chosen.Add($pick) }
    }
    foreach ($asset in $chosen) { $Result.Assets.Add($asset) }
}

function Resolve-EngineGitHubSource {
    param($App, $Result)
    $repo = Get-EngineGitHubRepo (Get-EngineText $App 'Repo')
    if ($repo.Length -eq 0) { Stop-EngineAction -Message 'GitHub 저장소(owner/repo)가 비어 있거나 올바르지 않습니다.' }
    $api = 'https://api.github.com/repos/' + $repo
    if (Test-EngineFlag (Get-EngineValue $App 'IncludePreRelease' $false)) {
        $release = $null
        foreach ($item in (Invoke-EngineSourceJson -Url ($api + '/releases?per_page=20') -What ('GitHub 릴리스 목록 (' + $repo + ')'))) {
            if ($null -ne $item -and -not (Test-EngineFlag (Get-EngineValue $item 'draft' $false))) { $release = $item; break }
        }
        if ($null -eq $release) { Stop-EngineAction -Message ('GitHub 저장소에 릴리스가 없습니다: ' + $repo) }
    }
    else { $release = Invoke-EngineSourceJson -Url ($api + '/releases/latest') -What ('GitHub 최신 릴리스 (' + $repo + ')') }
    $Result.ReleaseId = [string](Get-EngineValue $release 'id' '')
    $tag = [string](Get-EngineValue $release 'tag_name' '')
    $assets = @(foreach ($asset in (Get-EngineList $release 'assets')) {
        [ordered]@{ Name = [string]$asset.name; Url = [string]$asset.browser_download_url; Size = [long]$asset.size; Sha256 = '' }
    })
    Select-EngineAssets -App $App -Assets $assets -Result $Result
    $source = Get-EngineText $App 'GitHubVersionSource'
    $fromName = $source -eq 'FileName' -or (Get-EngineText $App 'VersionRegex').Length -gt 0 -or (Test-EngineFlag (Get-EngineValue $App 'SelectHighestAssetVersion' $false))
    if ($Result.Assets.Count -eq 0 -or ($source -ne 'ReleaseNotes' -and -not $fromName)) {
        $Result.Version = Get-EngineTagVersion $tag
        $Result.Evidence = 'ReleaseTag'
        return
    }
    $name = $Result.Assets[0].Name
    $fileVersion = Get-EngineAssetVersion $App $name
    if ($source -eq 'ReleaseNotes') {
        $line = $null
        foreach ($text in ([string](Get-EngineValue $release 'body' '')).Split("`n")) {
            if ($text.IndexOf($name, [StringComparison]::OrdinalIgnoreCase) -ge 0) { $line = $text; break }
        }
        if ($null -eq $line) { Stop-EngineAction -Message ('릴리스 설명에 고른 파일(' + $name + ')을 가리키는 줄이 없습니다.') }
        $rest = [regex]::Replace($line, '\(?https?://[^\s)]*\)?', ' ')
        $rest = [regex]::Replace($rest, [regex]::Escape($name), ' ', 'IgnoreCase')
        $lineVersion = Get-EngineFileNameVersion $rest
        if ($lineVersion.Length -eq 0) { $lineVersion = Get-EngineFileNameVersion $line }
        if ($lineVersion.Length -eq 0) { Stop-EngineAction -Message ('릴리스 설명의 고른 파일 줄에서 버전을 읽지 못했습니다: ' + $line.Trim()) }
        if ($fileVersion.Length -gt 0 -and (Compare-EngineVersion $lineVersion $fileVersion) -ne 0) {
            Stop-EngineAction -Message ('릴리스 설명의 버전(' + $lineVersion + ')과 파일 이름의 버전(' + $fileVersion + ')이 달라 확인을 마치지 못했습니다.')
        }
        $Result.Version = $lineVersion
        $Result.Evidence = 'ReleaseNotes'
        return
    }
    if ($fileVersion.Length -eq 0) { Stop-EngineAction -Message ('고른 파일 이름에서 버전을 읽지 못했습니다: ' + $name) }
    $Result.Version = $fileVersion
    $Result.Evidence = 'FileName'
}

function Read-EngineWinGetManifest {
    # The parts of a WinGet installer manifest the check reads: top-level keys and Installers[].
    param([string]$Text)
    $root = @{}
    $installers = New-Object System.Collections.Generic.List[object]
    $inList = $false; $item = $null; $itemIndent = -1
    foreach ($raw in $Text.Split("`n")) {
        $line = $raw.TrimEnd("`r")
        $content = $line.TrimStart()
        if ($content.Length -eq 0 -or $content.StartsWith('#')) { continue }
        $indent = $line.Length - $content.Length
        if ($content.StartsWith('- ') -and $inList -and ($itemIndent -lt 0 -or $indent -eq $itemIndent)) {
            $itemIndent = $indent
            $item = @{}
            $installers.Add($item)
            $content = $content.Substring(2).TrimStart()
            $indent = $indent + 2
        }
        elseif ($indent -eq 0) { $item = $null }
        $pair = [regex]::Match($content, '^([A-Za-z0-9]+):\s*(.*?)\s*$')
        if (-not $pair.Success) { continue }
        $value = $pair.Groups[2].Value.Trim('"', "'")
        if ($indent -eq 0 -and $null -eq $item) {
            $inList = $pair.Groups[1].Value -eq 'Installers'
            if ($value.Length -gt 0) { $root[$pair.Groups[1].Value] = $value }
        }
        elseif ($null -ne $item -and $indent -eq $itemIndent + 2 -and $value.Length -gt 0) { $item[$pair.Groups[1].Value] = $value }
    }
    return @{ Root = $root; Installers = $installers }
}

function Resolve-EngineWinGetSource {
    param($App, $Result)
    $id = Get-EngineText $App 'WinGetPackageId'
    if ($id.Length -eq 0) { Stop-EngineAction -Message 'WinGet 프로그램 ID가 비어 있습니다.' }
    $folder = $id.Substring(0, 1).ToLowerInvariant() + '/' + (ConvertTo-EngineUrlPath ($id.Replace('.', '/')))
    $entries = Invoke-EngineSourceJson -Url ('https://api.github.com/repos/microsoft/winget-pkgs/contents/manifests/' + $folder) -What ('WinGet 패키지 (' + $id + ')')
    $includePre = Test-EngineFlag (Get-EngineValue $App 'IncludePreRelease' $false)
    # Version folders; the package's sub-packages (…/Beta/) sit beside them without a digit.
    $versions = @(foreach ($entry in @($entries)) {
        $name = [string](Get-EngineValue $entry 'name' '')
        if ((Get-EngineValue $entry 'type' '') -eq 'dir' -and $name -match '[0-9]' -and ($includePre -or -not (Test-EnginePreRelease $name))) { [ordered]@{ Version = $name } }
    })
    $manifest = $null
    foreach ($candidate in (Get-EngineVersionOrder $versions)) {
        $base = 'https://raw.githubusercontent.com/microsoft/winget-pkgs/master/manifests/' + $folder + '/' + [Uri]::EscapeDataString($candidate.Version) + '/'
        $response = Invoke-EngineSourceRequest -Url ($base + [Uri]::EscapeDataString($id) + '.installer.yaml') -What ('WinGet 설치 정보 (' + $id + ')') -AllowMissing
        if ($null -eq $response) { $response = Invoke-EngineSourceRequest -Url ($base + [Uri]::EscapeDataString($id) + '.yaml') -What ('WinGet 설치 정보 (' + $id + ')') -AllowMissing }
        if ($null -eq $response) { continue }
        $manifest = Read-EngineWinGetManifest ([string]$response.Text)
        $Result.Version = [string]$manifest.Root['PackageVersion']
        if ($Result.Version.Length -eq 0) { $Result.Version = $candidate.Version }
        break
    }
    if ($null -eq $manifest) { Stop-EngineAction -Message ('WinGet에서 이 패키지의 버전을 찾지 못했습니다: ' + $id) }
    $Result.Evidence = 'Provider'
    $wanted = [ordered]@{
        Architecture = (Get-EngineText $App 'WinGetArchitecture'); InstallerType = (Get-EngineText $App 'WinGetInstallerType')
        Scope = (Get-EngineText $App 'WinGetScope'); InstallerLocale = (Get-EngineText $App 'WinGetLocale')
    }
    $pool = New-Object System.Collections.Generic.List[object]
    foreach ($installer in $manifest.Installers) {
        $fits = $true
        foreach ($key in $wanted.Keys) {
            $have = [string]$installer[$key]
            if ($have.Length -eq 0) { $have = [string]$manifest.Root[$key] }
            if ($wanted[$key].Length -gt 0 -and -not [string]::Equals($have, $wanted[$key], [StringComparison]::OrdinalIgnoreCase)) { $fits = $false }
        }
        if ($fits -and ([string]$installer['InstallerUrl']).Length -gt 0) { $pool.Add($installer) }
    }
    if ($pool.Count -eq 0) {
        $Result.AssetError = 'WinGet 설치 파일 중 고른 조건(아키텍처 · 형식 · 범위 · 언어)에 맞는 파일이 없습니다.'
        return
    }
    $pick = $pool[0]
    if ($wanted.Architecture.Length -eq 0) {
        # Automatic architecture: what suits a 64-bit PC first.
        foreach ($arch in @('x64', 'neutral', 'x86', 'arm64', 'arm')) {
            $found = @($pool | Where-Object { $a = [string]$_['Architecture']; if ($a.Length -eq 0) { $a = [string]$manifest.Root['Architecture'] }; $a -eq $arch })
            if ($found.Count -gt 0) { $pick = $found[0]; break }
        }
    }
    Add-EngineSourceAsset -Result $Result -Name (Get-EngineUrlFileName $pick['InstallerUrl']) -Url $pick['InstallerUrl'] -Sha256 ([string]$pick['InstallerSha256'])
}

function Resolve-EngineScoopSource {
    param($App, $Result)
    $bucket = (Get-EngineText $App 'ScoopBucket' 'main').ToLowerInvariant()
    if ($bucket.Length -eq 0) { $bucket = 'main' }
    $repo = Get-EngineGitHubRepo (Get-EngineText $App 'ScoopBucketRepo')
    if ($repo.Length -eq 0) {
        # The known buckets (src/Infrastructure/ScoopBuckets.cs).
        $known = @{
            'main' = 'ScoopInstaller/Main'; 'extras' = 'ScoopInstaller/Extras'; 'versions' = 'ScoopInstaller/Versions'
            'nirsoft' = 'ScoopInstaller/Nirsoft'; 'sysinternals' = 'niheaven/scoop-sysinternals'; 'java' = 'ScoopInstaller/Java'
            'games' = 'Calinou/scoop-games'; 'nonportable' = 'ScoopInstaller/Nonportable'; 'php' = 'ScoopInstaller/PHP'
            'nerd-fonts' = 'matthewjberger/scoop-nerd-fonts'
        }
        $repo = [string]$known[$bucket]
    }
    if ($repo.Length -eq 0) { Stop-EngineAction -Message ('알려지지 않은 Scoop Bucket입니다. Bucket 저장소(owner/repo)를 넣으세요: ' + $bucket) }
    $manifestName = [regex]::Replace((Get-EngineText $App 'ScoopManifest'), '(?i)\.json$', '')
    if ($manifestName.Length -eq 0) { Stop-EngineAction -Message 'Scoop manifest 이름이 비어 있습니다.' }
    $manifest = Invoke-EngineSourceJson -Url ('https://raw.githubusercontent.com/' + $repo + '/master/bucket/' + [Uri]::EscapeDataString($manifestName) + '.json') -What ('Scoop manifest (' + $bucket + '/' + $manifestName + ')')
    $Result.Version = ([string](Get-EngineValue $manifest 'version' '')).Trim()
    $Result.Evidence = 'Provider'
    if ($Result.Version.Length -eq 0) { Stop-EngineAction -Message ('Scoop manifest에 version이 없습니다: ' + $manifestName) }
    $arch = (Get-EngineText $App 'ScoopArchitecture' 'x64').ToLowerInvariant()
    $key = '64bit'
    if ($arch -eq 'x86' -or $arch -eq '32bit') { $key = '32bit' } elseif ($arch -eq 'arm64') { $key = 'arm64' }
    $node = Get-EngineValue (Get-EngineValue $manifest 'architecture') $key
    $urls = Get-EngineList $node 'url'
    $hashes = Get-EngineList $node 'hash'
    if ($urls.Count -eq 0) { $urls = Get-EngineList $manifest 'url'; $hashes = Get-EngineList $manifest 'hash' }
    if ($urls.Count -eq 0) {
        $Result.AssetError = 'Scoop manifest에 이 아키텍처(' + $arch + ')의 다운로드 주소가 없습니다.'
        return
    }
    if ($urls.Count -gt 1) { $Result.Notes.Add('Scoop manifest의 다운로드 주소가 ' + $urls.Count + '개라 첫 번째를 씁니다.') }
    $url = [string]$urls[0]
    $name = ''
    $fragment = $url.IndexOf('#')
    if ($fragment -ge 0) { $name = $url.Substring($fragment + 1).TrimStart('/'); $url = $url.Substring(0, $fragment) }
    if ($name.Length -eq 0) { $name = Get-EngineUrlFileName $url }
    $hash = ''
    if ($hashes.Count -gt 0) { $hash = [regex]::Replace([string]$hashes[0], '^(?i)sha256:', '') }
    Add-EngineSourceAsset -Result $Result -Name $name -Url $url -Sha256 $hash
}

function Get-EngineSourceForgeRows {
    # Folder and file rows of a SourceForge "Files" listing: <tr title="name" class="folder|file">.
    param([string]$Html)
    $rows = New-Object System.Collections.Generic.List[object]
    foreach ($match in [regex]::Matches($Html, '(?is)<tr\b([^>]*)>')) {
        $title = [regex]::Match($match.Groups[1].Value, '(?i)\btitle\s*=\s*"([^"]*)"')
        $class = [regex]::Match($match.Groups[1].Value, '(?i)\bclass\s*=\s*"[^"]*\b(folder|file)\b')
        if ($title.Success -and $class.Success) {
            $rows.Add([ordered]@{ Name = [System.Net.WebUtility]::HtmlDecode($title.Groups[1].Value); Folder = ($class.Groups[1].Value -eq 'folder') })
        }
    }
    return , $rows.ToArray()
}

function Resolve-EnginePortableAppsSource {
    param($App, $Result)
    $folder = Get-EngineText $App 'PortableAppsFolder'
    $prefix = Get-EngineText $App 'PortableAppsFilePrefix'
    if ($folder.Length -eq 0 -or $prefix.Length -eq 0) { Stop-EngineAction -Message 'PortableApps 프로그램 폴더 이름과 파일 이름 접두어가 필요합니다.' }
    $listing = 'https://sourceforge.net/projects/portableapps/files/' + (ConvertTo-EngineUrlPath $folder) + '/'
    $response = Invoke-EngineSourceRequest -Url $listing -What ('PortableApps 폴더 (' + $folder + ')')
    $includePre = Test-EngineFlag (Get-EngineValue $App 'IncludePreRelease' $false)
    $allowOnline = Test-EngineFlag (Get-EngineValue $App 'PortableAppsAllowOnlineInstaller' $false)
    $packages = @(foreach ($row in (Get-EngineSourceForgeRows ([string]$response.Text))) {
        $match = [regex]::Match($row.Name, '^' + [regex]::Escape($prefix) + '_(.+?)\.paf\.exe$', 'IgnoreCase')
        if ($row.Folder -or -not $match.Success) { continue }
        $online = [regex]::IsMatch($match.Groups[1].Value, '(?i)(^|_)online(_|$)')
        $version = [regex]::Replace($match.Groups[1].Value, '(?i)(^|_)online(?=_|$)', '').Trim('_').Replace('_', ' ')
        if ($includePre -or -not (Test-EnginePreRelease $version)) { [ordered]@{ Version = $version; Name = $row.Name; Online = $online } }
    })
    $ordered = Get-EngineVersionOrder $packages
    $pick = $null
    foreach ($package in $ordered) { if ($allowOnline -or -not $package.Online) { $pick = $package; break } }
    if ($null -eq $pick) {
        if ($ordered.Count -eq 0) { Stop-EngineAction -Message ('PortableApps 폴더에서 ' + $prefix + '_버전.paf.exe 패키지를 찾지 못했습니다: ' + $folder) }
        $Result.Version = $ordered[0].Version
        $Result.Evidence = 'FileName'
        $Result.AssetError = '온라인 설치형 패키지만 있습니다: ' + $ordered[0].Name
        return
    }
    $Result.Version = $pick.Version
    $Result.Evidence = 'FileName'
    if ($ordered[0].Online -and -not $allowOnline -and $ordered[0] -ne $pick) { $Result.Notes.Add('더 새 온라인 설치형 패키지가 있습니다: ' + $ordered[0].Name) }
    if ($pick.Online) { $Result.Notes.Add('온라인 설치형 패키지는 설치하지 않습니다: ' + $pick.Name) }
    Add-EngineSourceAsset -Result $Result -Name $pick.Name -Url ($listing + [Uri]::EscapeDataString($pick.Name) + '/download')
}

function Resolve-EngineSourceForgeSource {
    param($App, $Result)
    $project = Get-EngineText $App 'SourceForgeProject'
    $fromUrl = [regex]::Match($project, '(?i)sourceforge\.net/(?:projects|p)/([^/?#\s]+)')
    if ($fromUrl.Success) { $project = $fromUrl.Groups[1].Value }
    $project = $project.Trim('/')
    if ($project.Length -eq 0) { Stop-EngineAction -Message 'SourceForge 프로젝트 ID가 비어 있습니다.' }
    $includePre = Test-EngineFlag (Get-EngineValue $App 'IncludePreRelease' $false)
    $folderRule = Get-EngineText $App 'SourceForgeFolderVersionRegex'
    $fileRule = Get-EngineText $App 'SourceForgeFileRegex'
    $path = ConvertTo-EngineUrlPath (Get-EngineText $App 'SourceForgePath')
    $filesUrl = 'https://sourceforge.net/projects/' + $project + '/files/'
    $listUrl = $filesUrl
    if ($path.Length -gt 0) { $listUrl += $path + '/' }
    $rows = Get-EngineSourceForgeRows ([string](Invoke-EngineSourceRequest -Url $listUrl -What ('SourceForge 파일 목록 (' + $project + ')')).Text)
    $folderVersion = ''
    if ($folderRule.Length -gt 0) {
        $folders = @(foreach ($row in $rows) {
            $version = Get-EngineMatchVersion (Get-EngineWholeMatch $folderRule $row.Name)
            if ($row.Folder -and $version.Length -gt 0 -and ($includePre -or -not (Test-EnginePreRelease $version))) { [ordered]@{ Version = $version; Name = $row.Name } }
        })
        if ($folders.Count -eq 0) { Stop-EngineAction -Message ('SourceForge 폴더 버전 규칙에 맞는 폴더가 없습니다: ' + $folderRule) }
        $newest = (Get-EngineVersionOrder $folders)[0]
        $folderVersion = $newest.Version
        $path = (($path + '/') + [Uri]::EscapeDataString($newest.Name)).TrimStart('/')
        $rows = Get-EngineSourceForgeRows ([string](Invoke-EngineSourceRequest -Url ($filesUrl + $path + '/') -What ('SourceForge 파일 목록 (' + $project + ')')).Text)
    }
    $files = @(foreach ($row in $rows) {
        if ($row.Folder) { continue }
        $version = ''
        if ($fileRule.Length -gt 0) {
            $match = Get-EngineWholeMatch $fileRule $row.Name
            if ($null -eq $match) { continue }
            $version = Get-EngineMatchVersion $match
        }
        if ($includePre -or -not (Test-EnginePreRelease $row.Name)) { [ordered]@{ Version = $version; Name = $row.Name } }
    })
    if ($files.Count -eq 0 -or ($fileRule.Length -eq 0 -and $files.Count -gt 1)) {
        $Result.Version = $folderVersion
        $Result.Evidence = 'Provider'
        if ($folderVersion.Length -eq 0) { Stop-EngineAction -Message ('SourceForge에서 파일 규칙에 맞는 파일을 찾지 못했습니다 (' + $project + ').') }
        if ($files.Count -eq 0) { $Result.AssetError = 'SourceForge 파일 규칙에 맞는 파일이 없습니다.' }
        else { $Result.AssetError = 'SourceForge 파일 규칙이 없습니다 (후보 파일 ' + $files.Count + '개).' }
        return
    }
    $pick = (Get-EngineVersionOrder $files)[0]
    if ($pick.Version.Length -gt 0) { $Result.Version = $pick.Version; $Result.Evidence = 'FileName' }
    elseif ($folderVersion.Length -gt 0) { $Result.Version = $folderVersion; $Result.Evidence = 'Provider' }
    else { $Result.Version = Get-EngineFileNameVersion $pick.Name; $Result.Evidence = 'FileName' }
    Add-EngineSourceAsset -Result $Result -Name $pick.Name -Url ($filesUrl + (($path + '/') + [Uri]::EscapeDataString($pick.Name)).TrimStart('/') + '/download')
}

function Resolve-EngineChocolateySource {
    param($App, $Result)
    $id = Get-EngineText $App 'ChocolateyPackageId'
    if ($id.Length -eq 0) { Stop-EngineAction -Message 'Chocolatey 패키지 ID가 비어 있습니다.' }
    $feed = 'https://community.chocolatey.org/api/v2/'
    $response = Invoke-EngineSourceRequest -Url ($feed + "FindPackagesById()?id='" + [Uri]::EscapeDataString($id) + "'") -What ('Chocolatey 패키지 (' + $id + ')')
    try { $document = [xml][string]$response.Text }
    catch { Stop-EngineAction -Message ('Chocolatey 응답을 읽지 못했습니다: ' + $_.Exception.Message) }
    $includePre = Test-EngineFlag (Get-EngineValue $App 'IncludePreRelease' $false)
    $versions = @(foreach ($entry in $document.SelectNodes("//*[local-name()='entry']")) {
        $version = $entry.SelectSingleNode(".//*[local-name()='properties']/*[local-name()='Version']")
        $pre = $entry.SelectSingleNode(".//*[local-name()='properties']/*[local-name()='IsPrerelease']")
        if ($null -eq $version) { continue }
        if ($includePre -or $null -eq $pre -or $pre.InnerText -ne 'true') { [ordered]@{ Version = $version.InnerText.Trim() } }
    })
    if ($versions.Count -eq 0) { Stop-EngineAction -Message ('Chocolatey에서 이 패키지를 찾지 못했습니다: ' + $id) }
    $Result.Version = (Get-EngineVersionOrder $versions)[0].Version
    $Result.Evidence = 'Provider'
    $name = $id + '.' + $Result.Version + '.nupkg'
    $payload = Get-EngineText $App 'ChocolateyPayloadPath'
    if ($payload.Length -gt 0) { $name = $payload.Replace('\', '/').Split('/')[-1] }
    Add-EngineSourceAsset -Result $Result -Name $name -Url ($feed + 'package/' + [Uri]::EscapeDataString($id) + '/' + [Uri]::EscapeDataString($Result.Version))
}

function Resolve-EngineFileHorseSource {
    # The version from the FileHorse page; the file from the vendor's official page, where exactly one
    # link must match the href rule (its (?<version>) wins over the FileHorse version).
    param($App, $Result, [bool]$NeedLink)
    $pageUrl = Get-EngineText $App 'FileHorsePageUrl'
    if ($pageUrl.Length -eq 0) { Stop-EngineAction -Message 'FileHorse 페이지 주소가 비어 있습니다.' }
    $html = [string](Invoke-EngineSourceRequest -Url $pageUrl -What 'FileHorse 페이지').Text
    $rule = Get-EngineText $App 'FileHorseVersionRegex'
    if ($rule.Length -gt 0) {
        $Result.PageText = ConvertTo-EnginePageText $html
        try {
            $match = [regex]::Match($Result.PageText, $rule, 'IgnoreCase, CultureInvariant')
            if (-not $match.Success) { $match = [regex]::Match($html, $rule, 'IgnoreCase, CultureInvariant') }
        }
        catch { Stop-EngineAction -Message ('FileHorse 버전 읽기 규칙이 올바른 정규식이 아닙니다: ' + $rule) }
        $Result.Version = Get-EngineMatchVersion $match
        $Result.Evidence = 'PageText'
        if ($Result.Version.Length -eq 0) { $Result.Notes.Add('FileHorse 페이지에서 버전 읽기 규칙에 맞는 버전을 찾지 못했습니다.') }
    }
    else { $Result.Notes.Add('FileHorse 버전 읽기 규칙이 없습니다.') }
    $official = Get-EngineText $App 'FileHorseOfficialPageUrl'
    $hrefRule = Get-EngineText $App 'FileHorseOfficialHrefRegex'
    if ($official.Length -eq 0 -or $hrefRule.Length -eq 0) {
        if ($NeedLink) { $Result.AssetError = '공식 다운로드 페이지 주소와 링크 규칙이 필요합니다.' }
        return
    }
    if (-not $NeedLink -and -not ($hrefRule -match '\(\?<version>')) { return }
    $response = Invoke-EngineSourceRequest -Url $official -What '공식 다운로드 페이지'
    $allowed = Get-EngineAllowedHosts $response.Url ((Get-EngineText $App 'FileHorseOfficialAllowedHosts') + ';' + ([Uri]$official).Host)
    $includePre = Test-EngineFlag (Get-EngineValue $App 'IncludePreRelease' $false)
    $hits = @(foreach ($link in (Get-EnginePageLinks -Html ([string]$response.Text) -BaseUrl $response.Url -AllowedHosts $allowed)) {
        $match = Get-EngineWholeMatch $hrefRule $link.Href
        if ($null -eq $match) { continue }
        $version = Get-EngineMatchVersion $match
        if ($includePre -or -not (Test-EnginePreRelease $version)) { [ordered]@{ Version = $version; Link = $link } }
    })
    if ($hits.Count -gt 0) {
        $top = (Get-EngineVersionOrder $hits)[0]
        $hits = @($hits | Where-Object { $_.Version -eq $top.Version })
    }
    if ($hits.Count -ne 1) {
        $Result.AssetError = '공식 페이지에서 링크 규칙에 맞는 링크가 ' + $hits.Count + '개입니다 (하나여야 합니다).'
        return
    }
    $link = $hits[0].Link
    if ($hits[0].Version.Length -gt 0) { $Result.Version = $hits[0].Version; $Result.Evidence = 'FileName' }
    if (-not $link.Allowed) {
        $Result.AssetError = '허용하지 않은 다운로드 호스트입니다: ' + $link.Host
        return
    }
    $name = Get-EngineText $App 'FileHorseDownloadFileName'
    if ($name.Length -eq 0) { $name = $link.FileName }
    if ($name.Length -eq 0) { $name = Get-EngineUrlFileName $link.Href }
    Add-EngineSourceAsset -Result $Result -Name $name -Url $link.Href
}

function Test-EngineWebsiteLink {
    # The saved link conditions, applied as the C# WebsiteSelectorBuilder builds and matches them: every
    # given condition must hold; the file rule and href rule match the whole name/address
    # (case-insensitive), the link text matches a whole text with spaces collapsed, the query value is a
    # whole-value wildcard. Returns the file rule's match (or $true without a file rule); $null = no match.
    param($Link, [string]$FileRule, [string]$LinkText, [string]$QueryName, [string]$QueryValue, [string]$HrefRule)
    $result = $true
    if ($FileRule.Length -gt 0) {
        if ($Link.FileName.Length -eq 0) { return $null }
        $result = Get-EngineWholeMatch $FileRule $Link.FileName
        if ($null -eq $result) { return $null }
    }
    if ($LinkText.Length -gt 0) {
        $want = [regex]::Replace($LinkText, '\s+', ' ').Trim()
        $hit = $false
        foreach ($text in $Link.Texts) {
            if ([string]::Equals([regex]::Replace($text, '\s+', ' ').Trim(), $want, [StringComparison]::OrdinalIgnoreCase)) { $hit = $true }
        }
        if (-not $hit) { return $null }
    }
    if ($QueryName.Length -gt 0) {
        $hit = $false
        foreach ($pair in $Link.Query.Split('&')) {
            if ($pair.Length -eq 0) { continue }
            $equals = $pair.IndexOf('=')
            $name = $pair; $value = ''
            if ($equals -ge 0) { $name = $pair.Substring(0, $equals); $value = $pair.Substring($equals + 1) }
            if ([string]::Equals($name.Trim(), $QueryName, [StringComparison]::OrdinalIgnoreCase) -and
                ($QueryValue.Length -eq 0 -or (Test-EngineWildcard $QueryValue $value))) { $hit = $true }
        }
        if (-not $hit) { return $null }
    }
    if ($HrefRule.Length -gt 0 -and $null -eq (Get-EngineWholeMatch $HrefRule $Link.Href)) { return $null }
    return $result
}

function Read-EngineWebsite {
    # Reads a Website entry's page as the link picker shows it (Picker) and applies the saved rules:
    # the chosen link, the version (file name or page text) and the plan result (Version, Assets, PlanError).
    param($App, [bool]$NeedLink)
    $pageUrl = Get-EngineText $App 'WebsitePageUrl'
    $uri = $null
    if ($pageUrl.Length -eq 0) { Stop-EngineAction -Message 'Website 다운로드 페이지 주소가 비어 있습니다.' }
    if (-not [Uri]::TryCreate($pageUrl, [UriKind]::Absolute, [ref]$uri) -or ($uri.Scheme -ne 'http' -and $uri.Scheme -ne 'https')) {
        Stop-EngineAction -Message ('Website 다운로드 페이지 주소가 올바르지 않습니다: ' + $pageUrl)
    }
    $response = Invoke-EngineSourceRequest -Url $pageUrl -What 'Website 다운로드 페이지'
    $effective = [string]$response.Url
    $html = [string]$response.Text
    $allowed = Get-EngineAllowedHosts $pageUrl ((Get-EngineText $App 'WebsiteAllowedHosts') + ';' + ([Uri]$effective).Host)
    $links = Get-EnginePageLinks -Html $html -BaseUrl $effective -AllowedHosts $allowed
    $purpose = Get-EngineText $App 'Purpose'
    $versionSource = Get-EngineText $App 'WebsiteVersionSource' 'FileName'
    if ($versionSource.Length -eq 0) { $versionSource = 'FileName' }
    if ($purpose -eq 'VersionOnly') { $versionSource = 'PageText' }
    $text = ConvertTo-EnginePageText $html
    $versionPage = Get-EngineText $App 'WebsiteVersionPageUrl'
    if ($versionPage.Length -gt 0 -and $versionSource -eq 'PageText') {
        $text = ConvertTo-EnginePageText ([string](Invoke-EngineSourceRequest -Url $versionPage -What 'Website 버전 확인 페이지').Text)
    }
    $range = Get-EngineText $App 'VersionRange'
    $includePre = Test-EngineFlag (Get-EngineValue $App 'IncludePreRelease' $false)

    $fileRule = Get-EngineText $App 'WebsiteFileRegex'
    $linkText = Get-EngineText $App 'WebsiteLinkText'
    $queryName = Get-EngineText $App 'WebsiteLinkQueryName'
    $queryValue = Get-EngineText $App 'WebsiteLinkQueryValue'
    $hrefRule = Get-EngineText $App 'WebsiteHrefRegex'
    $active = ($fileRule + $linkText + $queryName + $queryValue + $hrefRule).Length -gt 0
    $matching = New-Object System.Collections.Generic.List[object]
    if ($active) {
        foreach ($link in $links) {
            $match = Test-EngineWebsiteLink $link $fileRule $linkText $queryName $queryValue $hrefRule
            if ($null -eq $match) { continue }
            $version = ''
            if ($match -is [System.Text.RegularExpressions.Match]) { $version = Get-EngineMatchVersion $match }
            if ($version.Length -eq 0) { $version = Get-EngineFileNameVersion $link.FileName }
            $matching.Add([ordered]@{ Version = $version; Link = $link })
        }
    }
    # Test builds and versions outside VersionRange are passed over; the newest remaining link wins.
    $pool = @($matching | Where-Object {
        ($includePre -or -not (Test-EnginePreRelease ($_.Version + ' ' + $_.Link.FileName))) -and
        ($range.Length -eq 0 -or $_.Version.Length -eq 0 -or (Test-EngineVersionRange $_.Version $range))
    })
    $selected = $null
    $selectorError = ''
    if (-not $active) { $selectorError = '링크 조건이 없습니다. 받을 링크를 고르세요.' }
    elseif ($matching.Count -eq 0) { $selectorError = '현재 조건에 맞는 링크가 없습니다.' }
    elseif ($pool.Count -eq 0) { $selectorError = '조건에 맞는 링크가 모두 시험판이거나 버전 범위 밖입니다.' }
    else {
        $top = (Get-EngineVersionOrder $pool)[0]
        $same = @($pool | Where-Object { $_.Version -eq $top.Version })
        if ($same.Count -gt 1) { $selectorError = '현재 조건에 맞는 링크가 여러 개입니다 (' + $same.Count + '개).' }
        else { $selected = $top }
    }

    # The page-text rule as the editor previews it: distinct matches in page order, at most five.
    $rule = Get-EngineText $App 'WebsiteVersionRegex'
    $pageVersion = ''; $pageVersionError = ''
    $versionMatches = New-Object System.Collections.Generic.List[string]
    $all = New-Object System.Collections.Generic.List[object]
    if ($rule.Length -gt 0) {
        try {
            $regex = New-Object System.Text.RegularExpressions.Regex($rule, 'IgnoreCase, CultureInvariant')
            if ($regex.GetGroupNames() -notcontains 'version') { $pageVersionError = '버전 찾기 규칙에 (?<version>...) 부분이 필요합니다.' }
            else {
                foreach ($match in $regex.Matches($text)) {
                    $value = $match.Groups['version'].Value.Trim()
                    if ($value.Length -eq 0 -or @($all | Where-Object { $_.Version -eq $value }).Count -gt 0) { continue }
                    $all.Add([ordered]@{ Version = $value })
                    if ($versionMatches.Count -lt 5) { $versionMatches.Add($value) }
                }
                if ($versionMatches.Count -eq 0) { $pageVersionError = '버전 찾기 규칙에 맞는 버전을 페이지에서 찾지 못했습니다.' }
                elseif ($range.Length -eq 0) { $pageVersion = $versionMatches[0] }
                else {
                    $inRange = @($all | Where-Object { Test-EngineVersionRange $_.Version $range })
                    if ($inRange.Count -gt 0) { $pageVersion = (Get-EngineVersionOrder $inRange)[0].Version }
                    else { $pageVersionError = '페이지의 버전이 모두 버전 범위(' + $range + ') 밖입니다.' }
                }
            }
        }
        catch { $pageVersionError = '버전 찾기 규칙이 올바른 정규식이 아닙니다: ' + $_.Exception.Message }
    }
    $suggestedRule = '(?i)\bVersion\s*[:\-]?\s*v?(?<version>[0-9]+(?:\.[0-9]+)+)'
    $suggested = New-Object System.Collections.Generic.List[string]
    foreach ($match in [regex]::Matches($text, $suggestedRule)) {
        if (-not $suggested.Contains($match.Groups['version'].Value) -and $suggested.Count -lt 5) { $suggested.Add($match.Groups['version'].Value) }
    }

    $site = [ordered]@{ Version = ''; Evidence = ''; Assets = (New-Object System.Collections.Generic.List[object]); PlanError = ''; PageText = $text }
    $fileVersion = ''
    if ($null -ne $selected) { $fileVersion = $selected.Version }
    if ($versionSource -eq 'PageText') {
        $site.Version = $pageVersion; $site.Evidence = 'PageText'
        if ($rule.Length -eq 0) { $site.PlanError = '버전 찾기 규칙이 없습니다.' } else { $site.PlanError = $pageVersionError }
    }
    else {
        $site.Version = $fileVersion; $site.Evidence = 'FileName'
        if ($null -ne $selected -and $fileVersion.Length -eq 0) { $site.PlanError = '고른 링크의 파일 이름에서 버전을 읽지 못했습니다: ' + $selected.Link.FileName }
    }
    if ($NeedLink -or $versionSource -ne 'PageText') {
        if ($null -eq $selected) { if ($site.PlanError.Length -eq 0) { $site.PlanError = $selectorError } }
        elseif (-not $selected.Link.Allowed) {
            if ($site.PlanError.Length -eq 0) { $site.PlanError = '허용하지 않은 다운로드 호스트입니다: ' + $selected.Link.Host }
        }
        elseif ($NeedLink) {
            $name = Get-EngineText $App 'WebsiteDownloadFileName'
            if ($name.Length -eq 0) { $name = $selected.Link.FileName }
            if ($name.Length -eq 0) { $name = Get-EngineUrlFileName $selected.Link.Href }
            $site.Assets.Add([ordered]@{ Name = $name; Url = $selected.Link.Href; Size = [long]-1; Sha256 = '' })
        }
    }
    $selectedIndex = -1
    if ($null -ne $selected) { $selectedIndex = [int]$selected.Link.Index }
    $limit = 100000
    $site.Picker = [ordered]@{
        PageUrl = $pageUrl; EffectivePageUrl = $effective; PageHost = ([Uri]$effective).Host.ToLowerInvariant(); AllowedHosts = $allowed
        SelectorActive = $active; VersionSource = $versionSource; SelectedIndex = $selectedIndex
        MatchingIndexes = @(foreach ($item in $matching) { [int]$item.Link.Index }); FileVersion = $fileVersion; SelectorError = $selectorError
        PageVersion = $pageVersion; VersionMatches = @($versionMatches.ToArray()); PageVersionError = $pageVersionError
        SuggestedVersionRegex = ''; SuggestedVersion = ''; SuggestedVersionMatches = @($suggested.ToArray())
        PageText = $text; PageTextTruncated = ($text.Length -gt $limit)
        Candidates = $links; Resolver = [ordered]@{ Judged = 0; TopIndex = -1; Version = ''; VersionFrom = '' }
    }
    if ($suggested.Count -gt 0) { $site.Picker.SuggestedVersionRegex = $suggestedRule; $site.Picker.SuggestedVersion = $suggested[0] }
    if ($text.Length -gt $limit) { $site.Picker.PageText = $text.Substring(0, $limit) }
    return $site
}

function Resolve-EngineWebsiteSource {
    param($App, $Result, [bool]$NeedLink)
    $site = Read-EngineWebsite -App $App -NeedLink $NeedLink
    $Result.PageText = $site.PageText
    $Result.Evidence = $site.Evidence
    if ($site.Version.Length -eq 0) { Stop-EngineAction -Message $site.PlanError }
    $Result.Version = $site.Version
    foreach ($asset in $site.Assets) { $Result.Assets.Add($asset) }
    if ($NeedLink -and $site.Assets.Count -eq 0) { $Result.AssetError = $site.PlanError }
}

function Read-EngineMainDb {
    # The main DB named by Settings.MainDbPath, as MainDbReader reads it: names compared trimmed and
    # without case; a name listed twice has no version.
    param($Config)
    $db = @{ Configured = $false; Ok = $false; Error = ''; Versions = @{}; Duplicates = @{} }
    $setting = ([string](Get-EngineValue (Get-EngineValue $Config 'Settings') 'MainDbPath' '')).Trim()
    if ($setting.Length -eq 0) { return $db }
    $db.Configured = $true
    try {
        $path = Resolve-EnginePath ([Environment]::ExpandEnvironmentVariables($setting))
        if (-not [System.IO.File]::Exists($path)) { throw '메인 DB 파일이 없습니다.' }
        if ((New-Object System.IO.FileInfo($path)).Length -gt 64MB) { throw '메인 DB가 안전 한도(64 MB)를 초과했습니다.' }
        $bytes = [System.IO.File]::ReadAllBytes($path)
        $start = 0
        if ($bytes.Length -ge 3 -and $bytes[0] -eq 0xEF -and $bytes[1] -eq 0xBB -and $bytes[2] -eq 0xBF) { $start = 3 }
        $root = $script:EngineUtf8.GetString($bytes, $start, $bytes.Length - $start) | ConvertFrom-Json
        if ($root -isnot [System.Management.Automation.PSCustomObject] -or $null -eq $root.PSObject.Properties['programs']) { throw '메인 DB에 programs 배열이 없습니다.' }
        foreach ($record in (Get-EngineList $root 'programs')) {
            $name = ([string](Get-EngineValue $record 'name' '')).Trim()
            if ($name.Length -eq 0) { continue }
            $key = $name.ToLowerInvariant()
            if ($db.Duplicates.ContainsKey($key)) { continue }
            if ($db.Versions.ContainsKey($key)) { $db.Versions.Remove($key); $db.Duplicates[$key] = $true }
            else { $db.Versions[$key] = ([string](Get-EngineValue $record 'version' '')).Trim() }
        }
        $db.Ok = $true
    }
    catch { $db.Error = $_.Exception.Message }
    return $db
}

function Get-EngineMainDbValue {
    # Version and reason for one name (MainDbSnapshot.Lookup).
    param($Db, [string]$Name)
    $value = [ordered]@{ Version = ''; Reason = '' }
    if ($null -eq $Db -or -not $Db.Configured) { return $value }
    $key = $Name.Trim().ToLowerInvariant()
    if (-not $Db.Ok) { $value.Reason = '메인 DB를 읽지 못했습니다: ' + $Db.Error }
    elseif ($Db.Duplicates.ContainsKey($key)) { $value.Reason = '메인 DB에 같은 이름이 여러 개 있습니다.' }
    elseif (-not $Db.Versions.ContainsKey($key)) { $value.Reason = '메인 DB에 같은 이름이 없습니다.' }
    elseif ([string]$Db.Versions[$key] -eq '') { $value.Reason = '메인 DB의 이 프로그램에 버전 값이 없습니다.' }
    else { $value.Version = [string]$Db.Versions[$key] }
    return $value
}

function Get-EngineCheckRow {
    # One checkVersions row result (Index, Success, LatestVersion, CheckStatus, Note, Error; for rows
    # that are not managed also CurrentVersion, CurrentVersionReason, CurrentVersionSource from the
    # main DB). $Keep.Source receives the source result.
    param($App, [int]$Index, $MainDb, [hashtable]$Keep = @{})
    $purpose = Get-EngineText $App 'Purpose'
    $row = [ordered]@{ Index = $Index; Name = (Get-EngineText $App 'Name'); Success = $false; LatestVersion = ''; CheckStatus = ''; Note = ''; Error = '' }
    $current = Get-EngineText $App 'CurrentVersion'
    if ($purpose.Length -gt 0) {
        $db = Get-EngineMainDbValue $MainDb $row.Name
        $current = $db.Version
        $row.CurrentVersion = $db.Version
        $row.CurrentVersionReason = $db.Reason
        $row.CurrentVersionSource = ''
        if ($db.Version.Length -gt 0) { $row.CurrentVersionSource = 'MainDb' }
    }
    if (Test-EngineFlag (Get-EngineValue $App 'Inactive' $false)) {
        $row.Error = '비활성 프로그램은 확인하지 않습니다.'
        return $row
    }
    try { $source = Resolve-EngineSource -App $App -NeedAsset:($purpose -ne 'VersionOnly') }
    catch {
        if ($_.Exception.Data.Contains('Cancelled')) { throw }
        $row.Error = $_.Exception.Message
        Write-EngineLog ('CHECK ' + $row.Name + ': ' + $row.Error)
        return $row
    }
    $Keep.Source = $source
    $row.LatestVersion = $source.Version
    $notes = New-Object System.Collections.Generic.List[string]
    foreach ($note in $source.Notes) { $notes.Add($note) }
    if ($source.AssetError.Length -gt 0 -and $source.Version.Length -gt 0) {
        $row.CheckStatus = '받을 파일 없음'
        $row.Error = $source.AssetError
        $row.Note = $notes -join ' · '
        return $row
    }
    $row.Success = $true
    if ($source.Version.Length -eq 0) { $row.CheckStatus = '버전 없음' }
    elseif ($source.Held) {
        $row.CheckStatus = '버전 없음'
        if ($current.Length -gt 0) { $row.CheckStatus = '최신' }
    }
    elseif ($purpose.Length -gt 0 -and $current.Length -eq 0) { $row.CheckStatus = '온라인 버전 확인' }
    else {
        $row.CheckStatus = Get-EngineVersionStatus $current $source.Version
        $install = Get-EngineText $App 'InstallPath'
        if ($purpose.Length -eq 0 -and $current.Length -gt 0 -and $install.Length -gt 0 -and -not [System.IO.Directory]::Exists((Resolve-EnginePath $install))) {
            $row.CheckStatus = '설치 필요'
            $notes.Add('설치 폴더가 없습니다: ' + (Resolve-EnginePath $install))
        }
    }
    $row.Note = $notes -join ' · '
    return $row
}

$script:EngineActions['checkVersions'] = {
    param($Request)
    $data = Get-EngineValue $Request 'Data'
    $indices = Get-EngineList $data 'Indices'
    $names = Get-EngineList $data 'ExpectedNames'
    $stream = Test-EngineFlag (Get-EngineValue $data 'Stream' $false)
    $config = Read-EngineConfig
    $apps = Get-EngineList $config 'Apps'
    $targets = New-Object System.Collections.Generic.List[int]
    $needDb = $null -ne (Get-EngineValue $data 'MainDbNames')
    for ($k = 0; $k -lt $indices.Count; $k++) {
        $index = [int]$indices[$k]
        $expected = ''
        if ($k -lt $names.Count) { $expected = ([string]$names[$k]).Trim() }
        if ($index -lt 0 -or $index -ge $apps.Count -or $apps[$index] -isnot [System.Management.Automation.PSCustomObject] -or
            -not [string]::Equals((Get-EngineText $apps[$index] 'Name'), $expected, [StringComparison]::OrdinalIgnoreCase)) {
            Stop-EngineAction -Message '확인할 프로그램 목록이 바뀌었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.'
        }
        $targets.Add($index)
        if ((Get-EngineText $apps[$index] 'Purpose').Length -gt 0) { $needDb = $true }
    }
    $mainDb = $null
    if ($needDb) { $mainDb = Read-EngineMainDb $config }
    $summary = New-Object System.Collections.Generic.List[object]
    foreach ($index in $targets) {
        Assert-EngineNotCancelled
        $row = Get-EngineCheckRow -App $apps[$index] -Index $index -MainDb $mainDb
        $summary.Add($row)
        if ($stream) {
            Write-EngineProgress -Status '버전 확인' -Detail $row.Name -Kind 'checkItem' -Item $row -Files $summary.Count -FilesTotal $targets.Count
        }
    }
    $result = [ordered]@{ Summary = @($summary.ToArray()) }
    $dbNames = Get-EngineValue $data 'MainDbNames'
    if ($null -ne $dbNames) {
        $items = @()
        if ($mainDb.Configured) {
            $items = @(foreach ($name in (Get-EngineList $data 'MainDbNames')) {
                $value = Get-EngineMainDbValue $mainDb ([string]$name)
                [ordered]@{ Name = ([string]$name).Trim(); Version = $value.Version; Reason = $value.Reason }
            })
        }
        $result.MainDb = [ordered]@{ Items = $items }
    }
    New-EngineResponse -Message 'OK' -Data $result
}

function Get-EngineTestApp {
    param($Request)
    $app = Get-EngineValue (Get-EngineValue $Request 'Data') 'App'
    if ($null -eq $app) { Stop-EngineAction -Message '시험할 프로그램 설정이 없습니다.' }
    return $app
}

$script:EngineActions['versionTest'] = {
    param($Request)
    $app = Get-EngineTestApp $Request
    $mainDb = $null
    if ((Get-EngineText $app 'Purpose').Length -gt 0) {
        try { $mainDb = Read-EngineMainDb (Read-EngineConfig) }
        catch { $mainDb = @{ Configured = $true; Ok = $false; Error = $_.Exception.Message } }
    }
    $keep = @{}
    $row = Get-EngineCheckRow -App $app -Index -1 -MainDb $mainDb -Keep $keep
    if ($null -eq $keep.Source) { Stop-EngineAction -Message $row.Error }
    $source = $keep.Source
    $note = $row.Note
    if ($row.Error.Length -gt 0) { $note = (@($row.Error, $note) | Where-Object { $_.Length -gt 0 }) -join ' · ' }
    $asset = ''
    if ($source.Assets.Count -gt 0) { $asset = [string]$source.Assets[0].Name }
    New-EngineResponse -Message 'OK' -Data ([ordered]@{
        LatestVersion = $row.LatestVersion; CurrentVersion = [string]$row['CurrentVersion']; CurrentVersionReason = [string]$row['CurrentVersionReason']
        CheckStatus = $row.CheckStatus; AssetName = $asset; Note = $note; VersionEvidence = $source.Evidence; PageText = $source.PageText
    })
}

$script:EngineActions['verifyApp'] = {
    param($Request)
    $app = Get-EngineTestApp $Request
    $source = Resolve-EngineSource -App $app -NeedAsset
    if ($source.AssetError.Length -gt 0) { Stop-EngineAction -Message ($source.AssetError + ' (최신 버전 ' + $source.Version + ')') }
    New-EngineResponse -Message 'OK' -Data ([ordered]@{
        Version = $source.Version; AssetCount = [int]$source.Assets.Count
        Assets = @(foreach ($asset in $source.Assets) { [ordered]@{ Name = $asset.Name } }); Note = ($source.Notes -join ' · ')
    })
}

$script:EngineActions['websiteLinkCandidates'] = {
    param($Request)
    $app = Get-EngineTestApp $Request
    $site = Read-EngineWebsite -App $app -NeedLink ((Get-EngineText $app 'Purpose') -ne 'VersionOnly')
    $version = ''
    if ($site.PlanError.Length -eq 0) { $version = $site.Version }
    New-EngineResponse -Message 'OK' -Data ([ordered]@{
        Picker = $site.Picker; Version = $version; PlanError = $site.PlanError; AssetCount = [int]$site.Assets.Count
        Assets = @(foreach ($asset in $site.Assets) { [ordered]@{ Name = $asset.Name } })
    })
}

$script:EngineActions['websiteLinkProbe'] = {
    # Follows a chosen link without downloading the body (HEAD), stopping before any host that is not
    # allowed; a failed probe is a note for the picker, not a failure.
    param($Request)
    $data = Get-EngineValue $Request 'Data'
    $url = ([string](Get-EngineValue $data 'Href' '')).Trim()
    $pageUrl = ([string](Get-EngineValue $data 'PageUrl' '')).Trim()
    $uri = $null
    if (-not [Uri]::TryCreate($url, [UriKind]::Absolute, [ref]$uri) -or ($uri.Scheme -ne 'http' -and $uri.Scheme -ne 'https')) {
        Stop-EngineAction -Message ('링크 주소가 올바르지 않습니다: ' + $url)
    }
    $page = ''
    if ([Uri]::IsWellFormedUriString($pageUrl, [UriKind]::Absolute)) { $page = $pageUrl }
    $allowed = Get-EngineAllowedHosts $page ([string](Get-EngineValue $data 'AllowedHosts' ''))
    $probe = [ordered]@{
        FinalUrl = ''; FinalHost = ''; StatusCode = 0; ContentType = ''; ContentLength = [long]-1; ContentDispositionFileName = ''
        FinalPathFileName = ''; SuggestedHosts = @(); Hops = @(); StopReason = ''
    }
    $hops = New-Object System.Collections.Generic.List[object]
    for ($hop = 0; $hop -le 10; $hop++) {
        $uri = [Uri]$url
        $hostName = $uri.Host.ToLowerInvariant()
        if (Test-EngineInternalHost $hostName) { $probe.StopReason = 'IP 주소나 내부 주소로는 요청하지 않습니다: ' + $hostName; break }
        if ($allowed -notcontains $hostName) {
            $probe.SuggestedHosts = @($hostName)
            $probe.StopReason = '허용하지 않은 호스트라 요청하기 전에 멈췄습니다: ' + $hostName
            break
        }
        $hops.Add([ordered]@{ Host = $hostName; Url = $url })
        Assert-EngineNotCancelled
        try {
            $headers = @{}
            if ($page.Length -gt 0) { $headers['Referer'] = $page }
            $response = Invoke-EngineWebRequest -Uri $url -Method HEAD -Headers $headers -MaximumRedirection 0
            if (@(405, 501) -contains [int]$response.StatusCode) { $response = Invoke-EngineWebRequest -Uri $url -Headers $headers -Range 'bytes=0-0' -MaximumRedirection 0 }
        }
        catch { $probe.StopReason = '연결하지 못했습니다: ' + $_.Exception.Message; break }
        $probe.FinalUrl = $url; $probe.FinalHost = $hostName; $probe.StatusCode = [int]$response.StatusCode
        if ($response.Location.Length -gt 0 -and [int]$response.StatusCode -ge 300 -and [int]$response.StatusCode -lt 400) {
            if ($hop -eq 10) { $probe.StopReason = '다른 주소로 너무 많이 넘어갑니다.' }
            $url = $response.Location
            continue
        }
        $probe.ContentType = [string]$response.ContentType
        $probe.ContentLength = [long]$response.ContentLength
        $range = [regex]::Match([string]$response.Headers['Content-Range'], '/([0-9]+)$')
        if ($range.Success) { $probe.ContentLength = [long]$range.Groups[1].Value }
        $disposition = [string]$response.Headers['Content-Disposition']
        $encoded = [regex]::Match($disposition, "(?i)filename\*\s*=\s*[^']*'[^']*'([^;]+)")
        $plain = [regex]::Match($disposition, '(?i)filename\s*=\s*"?([^";]+)"?')
        if ($encoded.Success) { $probe.ContentDispositionFileName = [Uri]::UnescapeDataString($encoded.Groups[1].Value.Trim()) }
        elseif ($plain.Success) { $probe.ContentDispositionFileName = $plain.Groups[1].Value.Trim() }
        $probe.FinalPathFileName = Get-EngineUrlFileName $url
        break
    }
    $probe.Hops = @($hops.ToArray())
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ Probe = $probe })
}

# endregion

# region Update
# endregion

# region Moves
# Moving programs and installer files: batchDefaultPath, batchCustomRootPreview → batchCustomRoot (install
# folders) and installerFolderPreview → installerFolderChange (the installer list's DownloadFolder).
# A change that moves files keeps a journal <root>\.updater-transactions\move-<time>-<id>.json:
#     Phase 'Move' while they move; each move's State goes Pending → Copied (a folder copied whole to another
#     drive, its original not yet gone) → Moved. Phase 'Commit' once every move is done, before config is
#     written; the record then holds the config changes (Apps) and the moves (Moves).
# startupRecovery undoes a 'Move' record and finishes a 'Commit' one. Path-only changes write config alone.

function Assert-MoveAllowed {
    # Moving files counts as a real change: refused under the DEV lock. Path-only changes stay open.
    $capability = Get-EngineUpdateCapability
    if (-not $capability.AllowRealUpdates) { Stop-EngineAction -Message $capability.LockReason }
}

function ConvertTo-MoveSetting {
    # A folder as it is stored: relative when it lies under the program folder.
    param([string]$Full)
    $root = $script:EngineProjectRoot.TrimEnd([char[]]@('\', '/'))
    if ($Full.Length -gt $root.Length + 1 -and (Test-RecordInside $root $Full)) { return $Full.Substring($root.Length + 1) }
    return $Full
}

function Test-MoveExists {
    param([string]$Path, [bool]$Folder)
    if ($Folder) { return [System.IO.Directory]::Exists($Path) }
    return [System.IO.File]::Exists($Path)
}

function Copy-MoveFolder {
    # The whole tree of From into To; files already in To are overwritten.
    param([string]$From, [string]$To)
    [void][System.IO.Directory]::CreateDirectory($To)
    foreach ($file in [System.IO.Directory]::GetFiles($From)) {
        [System.IO.File]::Copy($file, [System.IO.Path]::Combine($To, [System.IO.Path]::GetFileName($file)), $true)
    }
    foreach ($folder in [System.IO.Directory]::GetDirectories($From)) {
        Copy-MoveFolder $folder ([System.IO.Path]::Combine($To, [System.IO.Path]::GetFileName($folder)))
    }
}

function Move-MoveItem {
    # A folder or file from From to To. A folder bound for another drive is copied whole, $Copied runs (the
    # journal notes it), and only then does the original go.
    param([string]$From, [string]$To, [bool]$Folder, [scriptblock]$Copied = $null)
    [void][System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($To))
    if (-not $Folder) { [System.IO.File]::Move($From, $To); return }
    # An empty folder in the way (the plan refuses one that holds anything).
    if ([System.IO.Directory]::Exists($To)) { [System.IO.Directory]::Delete($To, $false) }
    if (Test-RecordSame ([System.IO.Path]::GetPathRoot($From)) ([System.IO.Path]::GetPathRoot($To))) {
        [System.IO.Directory]::Move($From, $To)
        return
    }
    Copy-MoveFolder $From $To
    if ($null -ne $Copied) { & $Copied }
    [System.IO.Directory]::Delete($From, $true)
}

function Undo-MoveItem {
    # Puts one move of a record back. $Save keeps the record's State. Returns a notice line when it had
    # to act or found nothing, "" when the move never started.
    param($Move, [scriptblock]$Save)
    $from = [string](Get-EngineValue $Move 'From' '')
    $to = [string](Get-EngineValue $Move 'To' '')
    $folder = [bool](Get-EngineValue $Move 'Folder' $false)
    $name = "'" + [string](Get-EngineValue $Move 'Name' '') + "' "
    $fromThere = Test-MoveExists $from $folder
    if (-not (Test-MoveExists $to $folder)) {
        if ($fromThere) { return '' }
        return ($name + '원래 위치와 새 위치 어디에도 없습니다. 확인해주세요: ' + $from + ' → ' + $to)
    }
    if ($fromThere -and [string](Get-EngineValue $Move 'State' '') -eq 'Pending') {
        # The copy stopped part way: the original is whole, the partial copy goes.
        if ($folder) { [System.IO.Directory]::Delete($to, $true) } else { [System.IO.File]::Delete($to) }
        return ($name + '옮기다 멈춘 사본을 지웠습니다. 원래 위치를 확인해주세요: ' + $from)
    }
    # The new place holds the whole copy from here on, also when putting it back stops part way.
    Set-EngineValue $Move 'State' 'Moved'
    & $Save
    if ($fromThere) {
        # The original went only part way: the copy gives back what it lost, then goes.
        if ($folder) { Copy-MoveFolder $to $from; [System.IO.Directory]::Delete($to, $true) }
        else { [System.IO.File]::Copy($to, $from, $true); [System.IO.File]::Delete($to) }
    }
    else { Move-MoveItem $to $from $folder }
    return ($name + '중단된 이동을 되돌렸습니다. 원래 위치를 확인해주세요: ' + $from)
}

function Save-MoveJournal {
    # Through a temp file beside it; a temp file left by a stop is discarded by recovery (the record it
    # would have replaced is one step behind, which recovery handles the same way).
    param([string]$Path, $Record)
    $temp = $Path + '.tmp'
    [System.IO.File]::WriteAllText($temp, (ConvertTo-EngineJson $Record), $script:EngineUtf8)
    if ([System.IO.File]::Exists($Path)) { [System.IO.File]::Replace($temp, $Path, [NullString]::Value) }
    else { [System.IO.File]::Move($temp, $Path) }
}

function Find-MoveApp {
    # The entry a record line names: by Id, or by index and name when it had none.
    param($Apps, $Entry)
    $id = [string](Get-EngineValue $Entry 'Id' '')
    foreach ($app in $Apps) {
        if ($id.Length -gt 0 -and $app -is [System.Management.Automation.PSCustomObject] -and (Test-RecordSame (Get-RecordText $app 'Id') $id)) { return $app }
    }
    $index = [int](Get-EngineValue $Entry 'Index' -1)
    if ($id.Length -gt 0 -or $index -lt 0 -or $index -ge $Apps.Count) { return $null }
    $app = $Apps[$index]
    if ($app -is [System.Management.Automation.PSCustomObject] -and (Test-RecordSame (Get-RecordText $app 'Name') ([string](Get-EngineValue $Entry 'Name' '')))) { return $app }
    return $null
}

function Complete-MoveConfig {
    # Writes the record's config changes: the new settings, and the download records of moved files.
    param($Config, $Record)
    $apps = Get-RecordList $Config 'Apps'
    foreach ($change in (Get-RecordList $Record 'Apps')) {
        $app = Find-MoveApp $apps $change
        if ($null -ne $app) { Set-EngineValue $app ([string]$change.Field) ([string]$change.Value) }
    }
    foreach ($move in (Get-RecordList $Record 'Moves')) {
        $app = Find-MoveApp $apps $move
        if ($null -eq $app -or $move.Folder) { continue }
        foreach ($download in (Get-RecordList $app 'InstallerDownloads')) {
            $path = Get-RecordText $download 'Path'
            if ($path.Length -gt 0 -and (Test-RecordSame (Resolve-EnginePath $path) ([string]$move.From))) { Set-EngineValue $download 'Path' ([string]$move.To) }
        }
    }
    Save-RecordConfig $Config $apps
}

function Close-MoveProcesses {
    # Programs running from the folder are closed first: the window is asked to close, then the process ends.
    param([string]$Folder)
    foreach ($process in [System.Diagnostics.Process]::GetProcesses()) {
        $file = ''
        try { $file = [string]$process.MainModule.FileName } catch { }
        if ($file.Length -eq 0 -or -not (Test-RecordInside $Folder $file)) { continue }
        Write-EngineLog ('CLOSE ' + $file)
        try { if ($process.CloseMainWindow()) { [void]$process.WaitForExit(5000) } } catch { }
        if (-not $process.HasExited) { $process.Kill(); [void]$process.WaitForExit(5000) }
    }
}

function Invoke-MovePlan {
    # Moves what $Moves lists, then writes the config changes. A failed move puts back the ones done, and
    # nothing changes. Runs under the mutation lock. Returns @{ Moved; RecoveryRequired }.
    param($Config, [string]$Action, $Changes, $Moves)
    $record = [ordered]@{ Action = $Action; Utc = [DateTime]::UtcNow.ToString('o'); Phase = 'Move'; Apps = @($Changes); Moves = @($Moves) }
    if ($Moves.Count -eq 0) {
        Complete-MoveConfig $Config $record
        return @{ Moved = 0; RecoveryRequired = $false }
    }
    Assert-EngineNotCancelled
    $folder = Resolve-EnginePath '.updater-transactions'
    [void][System.IO.Directory]::CreateDirectory($folder)
    $path = [System.IO.Path]::Combine($folder, 'move-' + [DateTime]::UtcNow.ToString('yyyyMMddHHmmss') + '-' + [guid]::NewGuid().ToString('N') + '.json')
    $save = { Save-MoveJournal $path $record }
    & $save
    Enter-EngineCommit
    try {
        $done = 0
        try {
            foreach ($move in $Moves) {
                Write-EngineProgress -Status '옮기는 중' -Detail $move.Name -Files $done -FilesTotal $Moves.Count
                if ($move.Folder) { Close-MoveProcesses $move.From }
                Move-MoveItem $move.From $move.To $move.Folder { $move.State = 'Copied'; & $save }
                $move.State = 'Moved'
                & $save
                $done++
            }
        }
        catch {
            $problem = $_.Exception.Message
            try {
                for ($i = $Moves.Count - 1; $i -ge 0; $i--) { [void](Undo-MoveItem $Moves[$i] $save) }
                [System.IO.File]::Delete($path)
            }
            catch {
                Stop-EngineAction -Message ('옮기지 못했고 되돌리기도 마치지 못했습니다. 프로그램을 다시 시작하면 기록대로 되돌립니다: ' + $problem)
            }
            Stop-EngineAction -Message ('옮기지 못해 이미 옮긴 것도 되돌렸습니다. 아무것도 바꾸지 않았습니다: ' + $problem)
        }
        $record.Phase = 'Commit'
        & $save
        Complete-MoveConfig $Config $record
        $left = $false
        try { [System.IO.File]::Delete($path) } catch { $left = $true }
        return @{ Moved = $done; RecoveryRequired = $left }
    }
    finally { Exit-EngineCommit }
}

$script:EngineRecoveryKinds['move-'] = {
    param([string]$Path, $Recovery)
    if ($Path.EndsWith('.tmp', [System.StringComparison]::OrdinalIgnoreCase)) { [System.IO.File]::Delete($Path); return }
    $record = [System.IO.File]::ReadAllText($Path, $script:EngineUtf8) | ConvertFrom-Json
    $moves = Get-RecordList $record 'Moves'
    $save = { Save-MoveJournal $Path $record }
    for ($i = $moves.Count - 1; $i -ge 0; $i--) {
        $move = $moves[$i]
        Write-EngineProgress -Status '중단된 폴더 이동 복구 중' -Detail ([string]$move.Name) -Files ($moves.Count - 1 - $i) -FilesTotal $moves.Count
        if ([string]$record.Phase -eq 'Commit') {
            $Recovery.RecoveryNotices.Add("'" + [string]$move.Name + "' 중단된 이동을 마무리했습니다. 새 위치를 확인해주세요: " + [string]$move.To)
            continue
        }
        $notice = Undo-MoveItem $move $save
        if ($notice.Length -gt 0) { $Recovery.RecoveryNotices.Add($notice) }
    }
    # Every move is done in a 'Commit' record: its config changes are written before the record goes.
    if ([string]$record.Phase -eq 'Commit') { Complete-MoveConfig $Recovery.Config $record }
    [System.IO.File]::Delete($Path)
}

function Get-MovePathPlan {
    # The rows of an install-folder change. $Root "" = the default folder rule (engine-settings.md §2.11);
    # otherwise Root\<last folder name of the current InstallPath>.
    param($Config, $Data, [string]$Target, [bool]$Move, [string]$Root)
    $apps = Get-RecordList $Config 'Apps'
    $rows = Select-RecordRows $apps $Data $Target
    $planned = [object[]]$apps.Clone()
    $plan = New-Object System.Collections.Generic.List[object]
    foreach ($index in $rows) {
        $app = $apps[$index]
        $oldPath = Get-RecordText $app 'InstallPath'
        $oldFull = ''
        if ($oldPath.Length -gt 0) { try { $oldFull = Resolve-EnginePath $oldPath } catch { } }
        $newPath = ''
        $reason = '이 이름으로는 폴더 이름을 만들 수 없습니다.'
        if ($Root.Length -eq 0) { $newPath = [string](Get-RecordDefaultPath $Config (Get-RecordText $app 'Name')) }
        else {
            $reason = '지금 설치 경로가 없어 새 경로를 정할 수 없습니다.'
            $leaf = [System.IO.Path]::GetFileName($oldFull.TrimEnd([char[]]@('\', '/')))
            if ($leaf.Length -gt 0) { $newPath = ConvertTo-MoveSetting ([System.IO.Path]::Combine($Root, $leaf)) }
        }
        $newFull = ''
        if ($newPath.Length -gt 0) { $newFull = Resolve-EnginePath $newPath; $reason = '' }
        $row = [ordered]@{ Index = [int]$index; Name = (Get-RecordText $app 'Name'); Id = (Get-RecordText $app 'Id'); Status = 'Change'
            Blocked = $false; Reason = $reason; OldPath = $oldPath; OldFull = $oldFull; NewPath = $newPath; NewFull = $newFull; WillMove = $false }
        if ($reason.Length -eq 0 -and $oldFull.Length -gt 0 -and (Test-RecordSame $oldFull $newFull)) { $row.Status = 'Same' }
        elseif ($reason.Length -eq 0 -and $Move -and $oldFull.Length -gt 0 -and [System.IO.Directory]::Exists($oldFull)) {
            if ((Test-RecordInside $oldFull $newFull) -or (Test-RecordInside $newFull $oldFull)) { $row.Reason = '지금 폴더와 새 폴더가 겹쳐 옮길 수 없습니다.' }
            elseif ([System.IO.File]::Exists($newFull) -or ([System.IO.Directory]::Exists($newFull) -and @([System.IO.Directory]::GetFileSystemEntries($newFull)).Count -gt 0)) {
                $row.Reason = '옮길 곳에 이미 파일이 있습니다: ' + $newFull
            }
            else { $row.WillMove = $true }
        }
        if ($row.Status -eq 'Change' -and $row.Reason.Length -eq 0) {
            $copy = Copy-RecordApp $app
            Set-EngineValue $copy 'InstallPath' $newPath
            $planned[$index] = $copy
        }
        $plan.Add($row)
    }
    # The new folders pass a save's check among the planned entries: not the root or runtime, no overlap.
    foreach ($row in $plan) {
        if ($row.Status -eq 'Change' -and $row.Reason.Length -eq 0) { $row.Reason = [string](Get-RecordProblem $planned[$row.Index] $planned $row.Index) }
        if ($row.Reason.Length -gt 0) { $row.Status = 'Blocked'; $row.Blocked = $true; $row.WillMove = $false }
    }
    return , $plan.ToArray()
}

function Invoke-MovePaths {
    # Applies an install-folder plan: the changed rows get their new path, the folders that exist move.
    param($Config, [string]$Action, $Plan)
    $changes = New-Object System.Collections.Generic.List[object]
    $moves = New-Object System.Collections.Generic.List[object]
    foreach ($row in $Plan) {
        if ($row.Status -ne 'Change') { continue }
        $changes.Add([ordered]@{ Index = $row.Index; Id = $row.Id; Name = $row.Name; Field = 'InstallPath'; Value = $row.NewPath })
        if ($row.WillMove) {
            $moves.Add([ordered]@{ Index = $row.Index; Id = $row.Id; Name = $row.Name; From = $row.OldFull; To = $row.NewFull; Folder = $true; State = 'Pending' })
        }
    }
    $result = Invoke-MovePlan $Config $Action $changes.ToArray() $moves.ToArray()
    New-EngineResponse -Message 'OK' -Data ([ordered]@{
        ChangedCount = [int]$changes.Count; MoveCompletedCount = [int]$result.Moved; RecoveryRequired = [bool]$result.RecoveryRequired })
}

function Get-MoveCustomRootPreview {
    param($Config, $Data)
    $root = Get-RecordText $Data 'Root'
    if ($root.Length -eq 0) { Stop-EngineAction -Message '새 설치 폴더를 골라주세요.' }
    $rootFull = Resolve-EnginePath $root
    $move = (Get-RecordText $Data 'Mode') -eq 'Move'
    $rows = Get-MovePathPlan $Config $Data '설치 폴더를 바꿀' $move $rootFull
    $changes = 0; $moves = 0; $blocked = 0; $firstBlocked = $null
    $parts = New-Object System.Collections.Generic.List[string]
    $parts.Add([string]$move + '|' + $rootFull)
    foreach ($row in $rows) {
        if ($row.Blocked) { $blocked++; if ($null -eq $firstBlocked) { $firstBlocked = $row } }
        elseif ($row.Status -eq 'Change') { $changes++ }
        if ($row.WillMove) { $moves++ }
        $parts.Add([string]$row.Index + '|' + $row.Id + '|' + $row.Name + '|' + $row.Status + '|' + $row.OldFull + '|' + $row.NewPath + '|' + [string]$row.WillMove)
    }
    $sha = [System.Security.Cryptography.SHA256]::Create()
    try { $digest = $sha.ComputeHash($script:EngineUtf8.GetBytes(($parts.ToArray() -join "`n"))) }
    finally { $sha.Dispose() }
    $blockText = ''
    if ($blocked -gt 0) { $blockText = '바꿀 수 없는 프로그램이 ' + $blocked + "개 있습니다. '" + $firstBlocked.Name + "': " + $firstBlocked.Reason }
    elseif ($changes -eq 0) { $blockText = '선택한 프로그램이 모두 이미 이 위치에 있어 바꿀 것이 없습니다.' }
    $mode = 'PathOnly'
    if ($move) { $mode = 'Move' }
    return [ordered]@{ Root = $root; RootFull = $rootFull; Mode = $mode; PlanKey = (-join ($digest | ForEach-Object { $_.ToString('x2') }))
        CanApply = ($blockText.Length -eq 0); BlockText = $blockText; ChangeCount = [int]$changes; MoveCount = [int]$moves
        BlockedCount = [int]$blocked; Rows = @($rows) }
}

$script:EngineActions['batchDefaultPath'] = {
    param($Request)
    $move = (Get-RecordText $Request.Data 'Mode') -eq 'Move'
    if ($move) { Assert-MoveAllowed }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $plan = Get-MovePathPlan $config $Request.Data '경로를 바꿀' $move ''
        foreach ($row in $plan) { if ($row.Blocked) { Stop-EngineAction -Message ("'" + $row.Name + "': " + $row.Reason) } }
        Invoke-MovePaths $config 'batchDefaultPath' $plan
    }
}

$script:EngineActions['batchCustomRootPreview'] = {
    param($Request)
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ Preview = (Get-MoveCustomRootPreview (Read-EngineConfig) $Request.Data) })
}

$script:EngineActions['batchCustomRoot'] = {
    param($Request)
    if ((Get-RecordText $Request.Data 'Mode') -eq 'Move') { Assert-MoveAllowed }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $preview = Get-MoveCustomRootPreview $config $Request.Data
        if ($preview.PlanKey -ne (Get-RecordText $Request.Data 'ExpectedPlanKey')) {
            Stop-EngineAction -Message '확인한 뒤 프로그램 목록이나 폴더가 바뀌었습니다. 다시 확인해주세요.'
        }
        if (-not $preview.CanApply) { Stop-EngineAction -Message $preview.BlockText }
        Invoke-MovePaths $config 'batchCustomRoot' $preview.Rows
    }
}

function Get-MoveFolderProblem {
    # Where installer files may not be saved: the program folder itself, its runtime, log, backup and
    # journal folders, a managed program's install folder. "" when the folder may be used.
    param($Config, $Apps, [string]$Folder)
    if (Test-RecordSame $Folder.TrimEnd([char[]]@('\', '/')) $script:EngineProjectRoot.TrimEnd([char[]]@('\', '/'))) {
        return '프로그램 폴더 자체에는 설치 파일을 저장할 수 없습니다.'
    }
    $backup = Get-RecordText (Get-EngineValue $Config 'Settings') 'BackupDir'
    if ($backup.Length -eq 0) { $backup = 'Backups' }
    foreach ($own in @((Resolve-EnginePath 'runtime'), (Get-EngineLogDir $Config), (Resolve-EnginePath $backup), (Resolve-EnginePath '.updater-transactions'))) {
        if (Test-RecordInside $own $Folder) { return ('이 폴더에는 설치 파일을 저장할 수 없습니다: ' + $own) }
    }
    foreach ($app in $Apps) {
        if ($app -isnot [System.Management.Automation.PSCustomObject] -or (Get-RecordPurpose $app) -ne '') { continue }
        $path = Get-RecordText $app 'InstallPath'
        if ($path.Length -gt 0 -and (Test-RecordInside (Resolve-EnginePath $path) $Folder)) {
            return ("'" + (Get-RecordText $app 'Name') + "'의 설치 폴더에는 설치 파일을 저장할 수 없습니다.")
        }
    }
    return ''
}

function Get-MoveInstallerPlan {
    # installerFolderPreview's Data: the new folder and, per program, its folder now and its recorded downloads.
    param($Config, $Data)
    $apps = Get-RecordList $Config 'Apps'
    $rows = Select-RecordRows $apps $Data '저장 폴더를 바꿀'
    $setting = 'Installers'
    if ((Get-RecordText $Data 'Mode') -eq 'Custom') {
        $target = Get-RecordText $Data 'Target'
        if ($target.Length -eq 0) { Stop-EngineAction -Message '설치 파일을 저장할 폴더를 골라주세요.' }
        $setting = ConvertTo-MoveSetting (Resolve-EnginePath $target)
    }
    $folder = Resolve-EnginePath $setting
    $problem = Get-MoveFolderProblem $Config $apps $folder
    if ($problem.Length -gt 0) { Stop-EngineAction -Message $problem }
    $items = New-Object System.Collections.Generic.List[object]
    foreach ($index in $rows) {
        $app = $apps[$index]
        $current = Get-RecordText $app 'DownloadFolder'
        $currentFolder = ''; $currentError = ''
        $resolve = $current
        if ($resolve.Length -eq 0) { $resolve = 'Installers' }
        try { $currentFolder = Resolve-EnginePath $resolve } catch { $currentError = '지금 저장 폴더 경로가 올바르지 않습니다: ' + $current }
        $files = New-Object System.Collections.Generic.List[object]
        foreach ($download in (Get-RecordList $app 'InstallerDownloads')) {
            $path = Get-RecordText $download 'Path'
            $full = ''
            if ($path.Length -gt 0) { try { $full = Resolve-EnginePath $path } catch { } }
            if ($full.Length -eq 0) { continue }
            $exists = [System.IO.File]::Exists($full)
            # Identified: the file is the one the download record describes (size and hash).
            $why = '파일이 없습니다.'
            if ($exists) {
                $size = [long](Get-EngineValue $download 'Size' 0)
                $hash = Get-RecordText $download 'Sha256'
                $why = ''
                if ($size -le 0 -and $hash.Length -eq 0) { $why = '받은 기록에 크기와 해시가 없어 이 프로그램의 파일인지 확인할 수 없습니다.' }
                elseif ($size -gt 0 -and (New-Object System.IO.FileInfo($full)).Length -ne $size) { $why = '받은 기록과 크기가 다릅니다.' }
                elseif ($hash.Length -gt 0 -and -not (Test-RecordSame (Get-FileHash -LiteralPath $full -Algorithm SHA256).Hash $hash)) { $why = '받은 기록과 내용이 다릅니다.' }
            }
            $files.Add([ordered]@{ File = [System.IO.Path]::GetFileName($full); Path = $full; Source = '다운로드 기록'
                Identified = ($exists -and $why.Length -eq 0); Exists = $exists; Why = $why })
        }
        $items.Add([ordered]@{ Index = [int]$index; Name = (Get-RecordText $app 'Name'); Id = (Get-RecordText $app 'Id'); CurrentSetting = $current
            CurrentFolder = $currentFolder; CurrentError = $currentError; Same = (Test-RecordSame $currentFolder $folder); Files = $files.ToArray() })
    }
    return [ordered]@{ NewSetting = $setting; NewFolder = $folder; Items = $items.ToArray() }
}

function Get-MoveFreeName {
    # Folder\File, or "name (2).ext", "name (3).ext"… when the name is taken on disk or in this batch.
    param([string]$Folder, [string]$File, $Taken)
    $base = [System.IO.Path]::GetFileNameWithoutExtension($File)
    $extension = [System.IO.Path]::GetExtension($File)
    for ($n = 1; ; $n++) {
        $name = $File
        if ($n -gt 1) { $name = $base + ' (' + $n + ')' + $extension }
        $path = [System.IO.Path]::Combine($Folder, $name)
        if (-not [System.IO.File]::Exists($path) -and -not [System.IO.Directory]::Exists($path) -and $Taken.Add($path)) { return $path }
    }
}

$script:EngineActions['installerFolderPreview'] = {
    param($Request)
    New-EngineResponse -Message 'OK' -Data (Get-MoveInstallerPlan (Read-EngineConfig) $Request.Data)
}

$script:EngineActions['installerFolderChange'] = {
    param($Request)
    $moveFiles = (Get-EngineValue $Request.Data 'MoveFiles' $false) -eq $true
    if ($moveFiles) { Assert-MoveAllowed }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $plan = Get-MoveInstallerPlan $config $Request.Data
        $changes = New-Object System.Collections.Generic.List[object]
        $moves = New-Object System.Collections.Generic.List[object]
        $items = New-Object System.Collections.Generic.List[object]
        $taken = New-Object System.Collections.Generic.HashSet[string]([System.StringComparer]::OrdinalIgnoreCase)
        foreach ($item in $plan.Items) {
            if (-not $item.Same) { $changes.Add([ordered]@{ Index = $item.Index; Id = $item.Id; Name = $item.Name; Field = 'DownloadFolder'; Value = $plan.NewSetting }) }
            $moved = New-Object System.Collections.Generic.List[object]
            $kept = New-Object System.Collections.Generic.List[object]
            $missing = 0
            foreach ($file in $item.Files) {
                if (-not $file.Exists) { $missing++; continue }
                if (-not $moveFiles -or -not $file.Identified) { $kept.Add([ordered]@{ File = $file.File; Why = $file.Why }); continue }
                if (Test-RecordSame ([System.IO.Path]::GetDirectoryName($file.Path)) $plan.NewFolder) {
                    $moved.Add([ordered]@{ From = $file.Path; To = $file.Path; Same = $true; Renamed = $false })
                    continue
                }
                $to = Get-MoveFreeName $plan.NewFolder $file.File $taken
                $moves.Add([ordered]@{ Index = $item.Index; Id = $item.Id; Name = $item.Name; From = $file.Path; To = $to; Folder = $false; State = 'Pending' })
                $moved.Add([ordered]@{ From = $file.Path; To = $to; Same = $false; Renamed = ([System.IO.Path]::GetFileName($to) -ne $file.File) })
            }
            $items.Add([ordered]@{ Name = $item.Name; Moved = $moved.ToArray(); Kept = $kept.ToArray(); MissingCount = [int]$missing })
        }
        $result = Invoke-MovePlan $config 'installerFolderChange' $changes.ToArray() $moves.ToArray()
        New-EngineResponse -Message 'OK' -Data ([ordered]@{ NewFolder = $plan.NewFolder; MovedCount = [int]$result.Moved
            RecoveryRequired = [bool]$result.RecoveryRequired; Items = $items.ToArray() })
    }
}

# endregion

# region Unpack
# endregion

# region Search
# endregion

# region Website helper
# endregion

# region Scheduler

# One Task Scheduler task per Portable Manager folder: it starts the running PortableManager.exe
# (PORTABLE_MANAGER_EXE, set by ProcessPowerShellEngine) with --scheduled-run, as the current user, without
# elevation, only while that user is logged on, never a second instance while one runs. Driven through
# schtasks.exe on Windows; elsewhere through the stand-in PORTABLE_MANAGER_SCHTASKS names (stubs/schtasks).
# The task is this folder's own when its description carries the folder's marker and its one action is
# exactly that exe with --scheduled-run; any other task of the same name is never changed.
$script:EngineSchedulerDays = @('Monday', 'Tuesday', 'Wednesday', 'Thursday', 'Friday', 'Saturday', 'Sunday')
$script:EngineSchedulerDayNames = @('월', '화', '수', '목', '금', '토', '일')

function Get-EngineSchedulerIdentity {
    $full = [System.IO.Path]::GetFullPath($script:EngineProjectRoot)
    if ($full.Length -gt [System.IO.Path]::GetPathRoot($full).Length) { $full = $full.TrimEnd([char[]]@('\', '/')) }
    $sha = [System.Security.Cryptography.SHA256]::Create()
    try { $digest = $sha.ComputeHash([System.Text.Encoding]::UTF8.GetBytes($full.ToLowerInvariant())) }
    finally { $sha.Dispose() }
    $hash = -join ($digest | ForEach-Object { $_.ToString('x2') })
    return @{ TaskName = 'PortableManager AutoUpdate ' + $hash.Substring(0, 12); Marker = 'PortableManagerRoot=' + $hash
        Exe = [string]$env:PORTABLE_MANAGER_EXE }
}

function Invoke-EngineSchtasks {
    # The output lines; a failed call stops the action with schtasks' own message.
    param([string[]]$Arguments)
    $exe = 'schtasks.exe'
    if ([Environment]::OSVersion.Platform -ne [PlatformID]::Win32NT) {
        $exe = [string]$env:PORTABLE_MANAGER_SCHTASKS
        if ($exe.Length -eq 0) { Stop-EngineAction -Message '이 시스템에는 Windows 작업 스케줄러가 없습니다.' }
    }
    # Under 'Stop', Windows PowerShell 5.1 would throw at the first stderr line of a native program.
    $ErrorActionPreference = 'Continue'
    $lines = @(& $exe @Arguments 2>&1 | ForEach-Object { [string]$_ })
    if ($LASTEXITCODE -ne 0) { Stop-EngineAction -Message ('작업 스케줄러 명령이 실패했습니다: ' + ($lines -join ' ').Trim()) }
    return , $lines
}

function New-EngineSchedulerTrigger {
    # Type, Time ("HH:mm") and Days (Monday→Sunday, only for Weekly) with the Korean description.
    param([string]$Type, [string]$Time, $Days)
    $names = @(); $korean = @()
    for ($i = 0; $i -lt 7; $i++) {
        $day = $script:EngineSchedulerDays[$i]
        if ($Type -eq 'Weekly' -and @($Days | Where-Object { [string]$_ -eq $day }).Count -gt 0) {
            $names += $day; $korean += $script:EngineSchedulerDayNames[$i]
        }
    }
    $description = 'Windows 로그온 시'
    if ($Type -eq 'Daily') { $description = '매일 ' + $Time }
    if ($Type -eq 'Weekly') { $description = '매주 ' + ($korean -join ', ') + ' ' + $Time }
    if ($Type -eq 'Logon') { $Time = '' }
    return [ordered]@{ Type = $Type; Time = $Time; Days = @($names); Description = $description }
}

function ConvertFrom-EngineSchedulerTask {
    # The trigger of a task definition as the page shows it; $null for any other kind of trigger.
    param($Task)
    $triggers = @($Task.Triggers.ChildNodes | Where-Object { $null -ne $_ -and $_.NodeType -eq 'Element' })
    if ($triggers.Count -ne 1) { return $null }
    $trigger = $triggers[0]
    if ($trigger.LocalName -eq 'LogonTrigger') { return New-EngineSchedulerTrigger 'Logon' '' @() }
    $start = [string]$trigger.StartBoundary
    $at = $start.IndexOf('T')
    if ($trigger.LocalName -ne 'CalendarTrigger' -or $at -lt 0 -or $start.Length -lt $at + 6) { return $null }
    $time = $start.Substring($at + 1, 5)
    if ($null -ne $trigger.ScheduleByDay -and @('', '1') -contains [string]$trigger.ScheduleByDay.DaysInterval) {
        return New-EngineSchedulerTrigger 'Daily' $time @()
    }
    if ($null -ne $trigger.ScheduleByWeek -and @('', '1') -contains [string]$trigger.ScheduleByWeek.WeeksInterval) {
        $days = @($trigger.ScheduleByWeek.DaysOfWeek.ChildNodes | Where-Object { $null -ne $_ } | ForEach-Object { $_.LocalName })
        return New-EngineSchedulerTrigger 'Weekly' $time $days
    }
    return $null
}

function Get-EngineSchedulerStatus {
    # Data = the page's status; Path = the task to change ("\" + TaskName unless the one match lives elsewhere).
    $id = Get-EngineSchedulerIdentity
    $capability = Get-EngineUpdateCapability
    $data = [ordered]@{
        TaskName = $id.TaskName; Exists = $false; Owned = $false; MultipleMatches = $false; State = 'Unknown'; Action = ''
        AllowRegistration = [bool]$capability.AllowRealUpdates; LockReason = [string]$capability.LockReason
    }
    $path = '\' + $id.TaskName
    # Every task of this name in any folder: "\Folder\Name","Next Run Time","Status" (several lines when it has several triggers).
    $found = New-Object 'System.Collections.Generic.Dictionary[string,string]' ([System.StringComparer]::OrdinalIgnoreCase)
    foreach ($line in (Invoke-EngineSchtasks @('/Query', '/FO', 'CSV', '/NH'))) {
        if ($line -notmatch '^"([^"]*)","[^"]*","([^"]*)"') { continue }
        $name = $Matches[1]
        if ([string]::Equals($name.Substring($name.LastIndexOf('\') + 1), $id.TaskName, [System.StringComparison]::OrdinalIgnoreCase)) {
            $found[$name] = $Matches[2]
        }
    }
    if ($found.Count -gt 0) {
        if (-not $found.ContainsKey($path)) { $path = @($found.Keys)[0] }
        $data.Exists = $true
        $data.MultipleMatches = ($found.Count -gt 1)
        if ($found[$path].Length -gt 0) { $data.State = $found[$path] }
        $task = ([xml]((Invoke-EngineSchtasks @('/Query', '/TN', $path, '/XML')) -join "`n")).Task
        $execs = @($task.Actions.ChildNodes | Where-Object { $null -ne $_ -and $_.LocalName -eq 'Exec' })
        if ($execs.Count -gt 0) {
            $command = ([string]$execs[0].Command).Trim().Trim('"')
            $arguments = ([string]$execs[0].Arguments).Trim()
            $data.Action = ('"' + $command + '" ' + $arguments).Trim()
            $data.Owned = ([string]$task.RegistrationInfo.Description).Contains($id.Marker) -and $execs.Count -eq 1 -and
                $id.Exe.Length -gt 0 -and [string]::Equals($command, $id.Exe, [System.StringComparison]::OrdinalIgnoreCase) -and
                $arguments -eq '--scheduled-run'
        }
        $trigger = ConvertFrom-EngineSchedulerTask $task
        if ($null -ne $trigger) { $data.Trigger = $trigger }
    }
    return @{ Data = $data; Path = $path }
}

function Assert-EngineSchedulerChangeable {
    param($Status)
    if ($Status.Data.MultipleMatches) {
        Stop-EngineAction -Message ('같은 이름의 예약 작업이 여러 개 있어 변경하지 않았습니다: ' + $Status.Data.TaskName) -ErrorCode 'SCHEDULER_AMBIGUOUS'
    }
    if ($Status.Data.Exists -and -not $Status.Data.Owned) {
        Stop-EngineAction -Message ('이 Portable Manager의 것으로 확인되지 않는 같은 이름의 예약 작업이 있어 변경하지 않았습니다: ' + $Status.Path) -ErrorCode 'SCHEDULER_NOT_OWNED'
    }
}

function New-EngineSchedulerXml {
    param($Identity, $Trigger)
    $user = [Environment]::UserDomainName + '\' + [Environment]::UserName
    $invariant = [System.Globalization.CultureInfo]::InvariantCulture
    if ($Trigger.Type -eq 'Logon') {
        # Only this user's logon: a logon trigger for any user needs elevation.
        $triggerXml = '<LogonTrigger><Enabled>true</Enabled><UserId>' + [System.Security.SecurityElement]::Escape($user) + '</UserId></LogonTrigger>'
    }
    else {
        $schedule = '<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>'
        if ($Trigger.Type -eq 'Weekly') {
            $schedule = '<ScheduleByWeek><WeeksInterval>1</WeeksInterval><DaysOfWeek>' + (-join ($Trigger.Days | ForEach-Object { '<' + $_ + ' />' })) + '</DaysOfWeek></ScheduleByWeek>'
        }
        $triggerXml = '<CalendarTrigger><StartBoundary>' + [DateTime]::Today.ToString('yyyy-MM-dd', $invariant) + 'T' + $Trigger.Time + ':00</StartBoundary><Enabled>true</Enabled>' + $schedule + '</CalendarTrigger>'
    }
    $x = @{
        Date = [DateTime]::Now.ToString('yyyy-MM-ddTHH:mm:ss', $invariant); User = [System.Security.SecurityElement]::Escape($user)
        Marker = $Identity.Marker; Exe = [System.Security.SecurityElement]::Escape($Identity.Exe)
        Folder = [System.Security.SecurityElement]::Escape([System.IO.Path]::GetDirectoryName($Identity.Exe))
    }
    return @"
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo>
    <Date>$($x.Date)</Date>
    <Author>$($x.User)</Author>
    <Description>Portable Manager 자동 업데이트 ($($x.Marker))</Description>
  </RegistrationInfo>
  <Triggers>$triggerXml</Triggers>
  <Principals>
    <Principal id="Author">
      <UserId>$($x.User)</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>LeastPrivilege</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <Enabled>true</Enabled>
  </Settings>
  <Actions Context="Author">
    <Exec>
      <Command>$($x.Exe)</Command>
      <Arguments>--scheduled-run</Arguments>
      <WorkingDirectory>$($x.Folder)</WorkingDirectory>
    </Exec>
  </Actions>
</Task>
"@
}

$script:EngineActions['schedulerStatus'] = {
    param($Request)
    New-EngineResponse -Message 'OK' -Data (Get-EngineSchedulerStatus).Data
}

$script:EngineActions['saveScheduler'] = {
    param($Request)
    $capability = Get-EngineUpdateCapability
    if (-not $capability.AllowRealUpdates) {
        Stop-EngineAction -Message ('현재 DEV 안전 잠금 상태에서는 예약 작업을 등록하지 않습니다. ' + $capability.LockReason) -ErrorCode 'DEV_LOCKED'
    }
    $requested = [string](Get-EngineValue $Request.Data 'Type' '')
    $type = @(@('Daily', 'Weekly', 'Logon') | Where-Object { $_ -eq $requested })
    if ($type.Count -eq 0) { Stop-EngineAction -Message ('알 수 없는 실행 방식입니다: ' + $requested) }
    $type = $type[0]
    $time = [string](Get-EngineValue $Request.Data 'Time' '')
    $parsed = [DateTime]::MinValue
    if ($type -ne 'Logon' -and ($time -notmatch '^\d\d:\d\d$' -or -not [DateTime]::TryParseExact($time, 'HH:mm',
            [System.Globalization.CultureInfo]::InvariantCulture, [System.Globalization.DateTimeStyles]::None, [ref]$parsed))) {
        Stop-EngineAction -Message ('실행 시각이 올바르지 않습니다(HH:mm): ' + $time)
    }
    $days = @(); $sent = Get-EngineValue $Request.Data 'Days'
    if ($null -ne $sent) { $days = @($sent) }
    foreach ($day in $days) {
        if ($script:EngineSchedulerDays -notcontains [string]$day) { Stop-EngineAction -Message ('알 수 없는 요일입니다: ' + [string]$day) }
    }
    $trigger = New-EngineSchedulerTrigger $type $time $days
    if ($type -eq 'Weekly' -and $trigger.Days.Count -eq 0) { Stop-EngineAction -Message '매주 실행은 하나 이상의 요일을 선택해주세요.' }
    $identity = Get-EngineSchedulerIdentity
    if ($identity.Exe.Length -eq 0) { Stop-EngineAction -Message '실행 중인 PortableManager.exe의 위치를 알 수 없습니다.' }
    Invoke-EngineLocked {
        $status = Get-EngineSchedulerStatus
        Assert-EngineSchedulerChangeable $status
        $file = [System.IO.Path]::Combine([System.IO.Path]::GetTempPath(), 'PortableManager.Task.' + [guid]::NewGuid().ToString('N') + '.xml')
        try {
            # Task Scheduler reads task XML as UTF-16.
            [System.IO.File]::WriteAllText($file, (New-EngineSchedulerXml $identity $trigger), [System.Text.Encoding]::Unicode)
            [void](Invoke-EngineSchtasks @('/Create', '/TN', $status.Path, '/XML', $file, '/F'))
        }
        finally { try { [System.IO.File]::Delete($file) } catch { } }
        Write-EngineLog ('SCHEDULER saved ' + $status.Path + ' ' + $trigger.Description)
        New-EngineResponse -Message 'OK' -Data (Get-EngineSchedulerStatus).Data
    }
}

$script:EngineActions['removeScheduler'] = {
    param($Request)
    Invoke-EngineLocked {
        $status = Get-EngineSchedulerStatus
        if (-not $status.Data.Exists) { Stop-EngineAction -Message ('등록된 예약 작업이 없습니다: ' + $status.Data.TaskName) }
        Assert-EngineSchedulerChangeable $status
        [void](Invoke-EngineSchtasks @('/Delete', '/TN', $status.Path, '/F'))
        Write-EngineLog ('SCHEDULER removed ' + $status.Path)
        New-EngineResponse -Message 'OK' -Data (Get-EngineSchedulerStatus).Data
    }
}

# endregion
