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
        if ([System.IO.File]::Exists($Path)) { [System.IO.File]::Replace($temp, $Path, [NullString]::Value) }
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

function Get-EngineHostFamily {
    # A numbered mirror host's family (dl2.cdn.example: dl#.cdn.example), else ''.
    param([string]$HostName)
    $m = [regex]::Match($HostName, '^([a-z]+)[0-9]+\.(.+\..+)$')
    if ($m.Success) { return $m.Groups[1].Value + '#.' + $m.Groups[2].Value }
    return ''
}

function Test-EngineAllowedHost {
    # The host, or its numbered family, is in the list Get-EngineAllowedHosts made.
    param($AllowedHosts, [string]$HostName)
    $family = Get-EngineHostFamily $HostName
    return (@($AllowedHosts) -contains $HostName) -or ($family.Length -gt 0 -and @($AllowedHosts) -contains $family)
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
        elseif (-not (Test-EngineAllowedHost $AllowedHosts $hostName)) { $reason = '허용 호스트가 아님' }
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
    $allowed = Get-EngineAllowedHosts $pageUrl ((Get-EngineText $App 'WebsiteAllowedHosts') + ';' + (Get-EngineText $App 'WebsiteAllowedHostFamilies') + ';' + ([Uri]$effective).Host)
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
# runUpdate (install and update the managed list), downloadInstallerStream and downloadInstaller (the
# installer list), and the startupRecovery kinds 'txn-' and 'direct-'. Per program: the source's latest
# version and files (Resolve-EngineSource, region Checks), the decision, the download into runtime\work,
# unpacking without running anything (7-Zip, Bandizip, innounp, lessmsi), the layout, the apply by
# Settings.InstallApplyMode under a record in .updater-transactions, then the record in config.json and
# the main DB. Installers are never run.

$script:UpdateChunkBytes = 256KB
$script:UpdateArchiveExtensions = @('.zip', '.7z', '.rar', '.tar', '.gz', '.tgz', '.bz2', '.tbz2', '.xz', '.txz', '.cab', '.lzh', '.lha', '.arj', '.zst', '.wim', '.iso')
# Folders an installer makes for itself; never placed.
$script:UpdateInstallerTemp = @('$PLUGINSDIR', '$TEMP', '{tmp}')
# The keys that decide which file is installed and how: their values give SelectorFingerprint.
$script:UpdateSelectorKeys = @('SourceType', 'Repo', 'WinGetPackageId', 'WinGetArchitecture', 'WinGetInstallerType', 'WinGetScope',
    'WinGetLocale', 'ScoopBucket', 'ScoopBucketRepo', 'ScoopManifest', 'ScoopArchitecture', 'PortableAppsFolder', 'PortableAppsFilePrefix',
    'SourceForgeProject', 'SourceForgePath', 'SourceForgeFileRegex', 'SourceForgeFolderVersionRegex', 'WebsitePageUrl', 'WebsiteFileRegex',
    'FileHorsePageUrl', 'FileHorseOfficialPageUrl', 'FileHorseOfficialHrefRegex', 'ChocolateyPackageId', 'ChocolateyPayloadPath',
    'AssetRegex', 'AssetPatternMode', 'ExcludeRegex', 'VersionRegex', 'VersionRange', 'GitHubVersionSource', 'IncludePreRelease',
    'SelectHighestAssetVersion', 'InstallMode', 'UseInnounp', 'UseLessmsi', 'ForceExtract', 'InstallerExtract', 'MoveDirUp',
    'PromoteFolder', 'PreserveItems', 'DeleteItems', 'RenameOriginal', 'RenameTarget', 'CreateFolders', 'CleanInstall')
$script:UpdateRecordKeys = @('LastTransactionId', 'LastUpdateUtc', 'ReleaseId', 'AssetFingerprint', 'SelectorFingerprint', 'SelectorChange')

function Get-UpdateStrings {
    # A key's value as trimmed, non-empty strings (one string is a one-item list).
    param($Object, [string]$Name)
    $items = New-Object System.Collections.Generic.List[string]
    $value = Get-EngineValue $Object $Name $null
    if ($null -ne $value) {
        foreach ($item in @($value)) {
            $text = ([string]$item).Trim()
            if ($text.Length -gt 0) { $items.Add($text) }
        }
    }
    return , $items.ToArray()
}

function Test-UpdateSame {
    param([string]$Left, [string]$Right)
    return [string]::Equals($Left, $Right, [StringComparison]::OrdinalIgnoreCase)
}

function Get-UpdateSha256 {
    param([string]$Path)
    $sha = [System.Security.Cryptography.SHA256]::Create()
    $stream = [IO.File]::OpenRead($Path)
    try { return (-join ($sha.ComputeHash($stream) | ForEach-Object { $_.ToString('X2') })) }
    finally { $stream.Dispose(); $sha.Dispose() }
}

function Get-UpdateTextHash {
    param([string]$Text)
    $sha = [System.Security.Cryptography.SHA256]::Create()
    try { return (-join ($sha.ComputeHash($script:EngineUtf8.GetBytes($Text)) | ForEach-Object { $_.ToString('x2') })) }
    finally { $sha.Dispose() }
}

function Join-UpdatePath {
    # Base + a relative path from config ('a\b' or 'a/b'); a path that leaves the base is refused.
    param([string]$Base, [string]$Relative)
    $separator = [IO.Path]::DirectorySeparatorChar
    $relative = $Relative.Replace('\', $separator).Replace('/', $separator).Trim($separator)
    $full = [IO.Path]::GetFullPath([IO.Path]::Combine($Base, $relative))
    if (-not $full.StartsWith($Base.TrimEnd($separator) + $separator, [StringComparison]::OrdinalIgnoreCase)) {
        Stop-EngineAction -Message ('설치 폴더 밖을 가리키는 경로는 쓸 수 없습니다: ' + $Relative)
    }
    return $full
}

function Get-UpdateRelative {
    # A path below $Base as a relative path with '\' (the form config holds).
    param([string]$Base, [string]$Path)
    return $Path.Substring($Base.TrimEnd([IO.Path]::DirectorySeparatorChar).Length).Replace('/', '\').Trim('\')
}

function Test-UpdateUnder {
    # True when the relative path is one of the items or lies inside one (case-insensitive).
    param([string]$Relative, [string[]]$Items)
    $path = $Relative.Replace('/', '\').Trim('\')
    foreach ($item in $Items) {
        $rule = $item.Replace('/', '\').Trim('\')
        if ($rule.Length -gt 0 -and ((Test-UpdateSame $path $rule) -or $path.StartsWith($rule + '\', [StringComparison]::OrdinalIgnoreCase))) { return $true }
    }
    return $false
}

function Remove-UpdateItem {
    # Deletes a file or a folder with everything in it (read-only files too); a missing path is fine.
    param([string]$Path)
    if ([IO.Directory]::Exists($Path)) {
        if (([IO.File]::GetAttributes($Path) -band [IO.FileAttributes]::ReparsePoint) -eq 0) {
            foreach ($file in [IO.Directory]::GetFiles($Path, '*', [IO.SearchOption]::AllDirectories)) {
                [IO.File]::SetAttributes($file, [IO.FileAttributes]::Normal)
            }
        }
        [IO.Directory]::Delete($Path, $true)
    }
    elseif ([IO.File]::Exists($Path)) {
        [IO.File]::SetAttributes($Path, [IO.FileAttributes]::Normal)
        [IO.File]::Delete($Path)
    }
}

function Get-UpdateEntries {
    # The files and folders right below a folder (none when it is missing).
    param([string]$Path)
    if ([IO.Directory]::Exists($Path)) { [IO.Directory]::GetFileSystemEntries($Path) }
}

function Copy-UpdateTree {
    # Copies what is inside $From into $To, overwriting. A file at or inside a $Preserve item that
    # already exists in $To stays as it is. $Placed collects the relative paths written.
    param([string]$From, [string]$To, [string[]]$Preserve = @(), $Placed = $null, [switch]$Cancellable)
    [void][IO.Directory]::CreateDirectory($To)
    foreach ($folder in [IO.Directory]::GetDirectories($From, '*', [IO.SearchOption]::AllDirectories)) {
        [void][IO.Directory]::CreateDirectory((Join-UpdatePath $To (Get-UpdateRelative $From $folder)))
    }
    $count = 0
    foreach ($file in [IO.Directory]::GetFiles($From, '*', [IO.SearchOption]::AllDirectories)) {
        $relative = Get-UpdateRelative $From $file
        $target = Join-UpdatePath $To $relative
        $exists = [IO.File]::Exists($target)
        if ($exists -and $Preserve.Count -gt 0 -and (Test-UpdateUnder $relative $Preserve)) { continue }
        if ($Cancellable -and (++$count % 100) -eq 0) { Assert-EngineNotCancelled }
        if ($exists) { [IO.File]::SetAttributes($target, [IO.FileAttributes]::Normal) }
        [IO.File]::Copy($file, $target, $true)
        if ($null -ne $Placed) { $Placed.Add($relative) }
    }
}

function Copy-UpdateItems {
    # Copies the listed relative items (files or folders) that exist in $From to the same place in $To.
    param([string]$From, [string]$To, [string[]]$Items)
    foreach ($item in $Items) {
        $source = Join-UpdatePath $From $item
        $target = Join-UpdatePath $To $item
        if ([IO.Directory]::Exists($source)) {
            Remove-UpdateItem $target
            Copy-UpdateTree $source $target
        }
        elseif ([IO.File]::Exists($source)) {
            Remove-UpdateItem $target
            [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($target))
            [IO.File]::Copy($source, $target, $true)
        }
    }
}

function Remove-UpdateListed {
    # Deletes the listed relative items below $Base; '*' and '?' in the last part match names. Returns
    # the relative paths deleted.
    param([string]$Base, [string[]]$Items)
    $removed = New-Object System.Collections.Generic.List[string]
    foreach ($item in $Items) {
        $path = Join-UpdatePath $Base $item
        $leaf = [IO.Path]::GetFileName($path)
        $targets = @($path)
        if ($leaf.IndexOfAny([char[]]@('*', '?')) -ge 0) {
            $parent = [IO.Path]::GetDirectoryName($path)
            $targets = @(Get-UpdateEntries $parent | Where-Object { Test-EngineWildcard $leaf ([IO.Path]::GetFileName($_)) })
        }
        foreach ($target in $targets) {
            if ([IO.File]::Exists($target) -or [IO.Directory]::Exists($target)) {
                Remove-UpdateItem $target
                $removed.Add((Get-UpdateRelative $Base $target))
            }
        }
    }
    return , $removed.ToArray()
}

function Write-UpdateJson {
    # Writes a JSON file whole: a temporary file in runtime\work replaces the target (a record is never
    # seen half written, and no stray file lands in .updater-transactions).
    param([string]$Path, $Value)
    $work = [IO.Path]::Combine([IO.Path]::Combine($script:EngineProjectRoot, 'runtime'), 'work')
    [void][IO.Directory]::CreateDirectory($work)
    [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($Path))
    $temp = [IO.Path]::Combine($work, '.record.' + [guid]::NewGuid().ToString('N') + '.tmp')
    try {
        [IO.File]::WriteAllText($temp, (ConvertTo-EngineJson -Value $Value), $script:EngineUtf8)
        if ([IO.File]::Exists($Path)) { [IO.File]::Replace($temp, $Path, [NullString]::Value) }
        else { [IO.File]::Move($temp, $Path) }
    }
    finally { Remove-UpdateItem $temp }
}

function Read-UpdateJson {
    param([string]$Path)
    return ([IO.File]::ReadAllText($Path, $script:EngineUtf8) | ConvertFrom-Json)
}

function Get-UpdateJournalPath {
    param([string]$Name)
    return [IO.Path]::Combine([IO.Path]::Combine($script:EngineProjectRoot, '.updater-transactions'), $Name)
}

function Remove-UpdateJournal {
    # Deletes a resolved record, and .updater-transactions with it once that is empty.
    param([string]$Path)
    Remove-UpdateItem $Path
    $folder = [IO.Path]::GetDirectoryName($Path)
    if ([IO.Directory]::Exists($folder) -and @(Get-UpdateEntries $folder).Count -eq 0) { try { [IO.Directory]::Delete($folder) } catch { } }
}

function Get-UpdateWorkFolder {
    param([string]$Name)
    $path = [IO.Path]::Combine([IO.Path]::Combine([IO.Path]::Combine($script:EngineProjectRoot, 'runtime'), 'work'), $Name)
    Remove-UpdateItem $path
    [void][IO.Directory]::CreateDirectory($path)
    return $path
}

# ---- programs whose direct overwrite stopped halfway (runtime\direct-repair.json) ------------------

function Get-UpdateRepairPath {
    return [IO.Path]::Combine([IO.Path]::Combine($script:EngineProjectRoot, 'runtime'), 'direct-repair.json')
}

function Read-UpdateRepairs {
    # The marks: {Id, Name, InstallPath, Utc}. Such a program's next update runs in Safe mode and reinstalls.
    $path = Get-UpdateRepairPath
    $list = New-Object System.Collections.Generic.List[object]
    if ([IO.File]::Exists($path)) {
        foreach ($item in (Get-EngineList (Read-UpdateJson $path) 'Apps')) { $list.Add($item) }
    }
    return , $list
}

function Find-UpdateRepair {
    param($Repairs, $App)
    $id = ([string](Get-EngineValue $App 'Id' '')).Trim()
    foreach ($mark in $Repairs) {
        $markId = ([string](Get-EngineValue $mark 'Id' '')).Trim()
        if ($id.Length -gt 0 -and $markId.Length -gt 0) { if (Test-UpdateSame $id $markId) { return $mark } }
        elseif (Test-UpdateSame ([string](Get-EngineValue $mark 'Name' '')).Trim() ([string](Get-EngineValue $App 'Name' '')).Trim()) { return $mark }
    }
    return $null
}

function Set-UpdateRepair {
    # Adds ($On) or removes the mark of one program.
    param($App, [string]$InstallPath, [bool]$On)
    $repairs = Read-UpdateRepairs
    $found = Find-UpdateRepair $repairs $App
    if ($null -ne $found) { [void]$repairs.Remove($found) }
    if ($On) {
        $repairs.Add([ordered]@{
            Id = ([string](Get-EngineValue $App 'Id' '')).Trim(); Name = ([string](Get-EngineValue $App 'Name' '')).Trim()
            InstallPath = $InstallPath; Utc = [DateTime]::UtcNow.ToString('o')
        })
    }
    elseif ($null -eq $found) { return }
    if ($repairs.Count -eq 0) { Remove-UpdateItem (Get-UpdateRepairPath) }
    else { Write-UpdateJson (Get-UpdateRepairPath) ([ordered]@{ Apps = @($repairs.ToArray()) }) }
}

# ---- downloading -----------------------------------------------------------------------------------

function Get-UpdateFileName {
    # A file name that can be written here: the asset's name, else the URL's last part.
    param($Asset)
    $name = ([string]$Asset.Name).Trim()
    if ($name.Length -eq 0) { $name = [Uri]::UnescapeDataString(([Uri]$Asset.Url).AbsolutePath.Split('/')[-1]) }
    foreach ($bad in ([IO.Path]::GetInvalidFileNameChars() + [char[]]'<>:"/\|?*')) { $name = $name.Replace([string]$bad, '_') }
    $name = $name.Trim().TrimEnd('.')
    if ($name.Length -eq 0) { $name = 'download.bin' }
    return $name
}

function Get-UpdateAllowedHosts {
    # The hosts a Website or FileHorse download may be sent on to (null = any); a Website's agreed families too.
    param($App)
    $kind = Get-EngineText $App 'SourceType' 'GitHub'
    if (Test-UpdateSame $kind 'Website') { return , (Get-EngineAllowedHosts (Get-EngineText $App 'WebsitePageUrl') ((Get-EngineText $App 'WebsiteAllowedHosts') + ';' + (Get-EngineText $App 'WebsiteAllowedHostFamilies'))) }
    if (Test-UpdateSame $kind 'FileHorse') {
        return , (Get-EngineAllowedHosts (Get-EngineText $App 'FileHorseOfficialPageUrl') (Get-EngineText $App 'FileHorseOfficialAllowedHosts'))
    }
    return $null
}

function Save-UpdateDownload {
    # Downloads $Url into $Path in parts (Range requests), with progress, and heeds a cancel between parts.
    # A redirect to a host outside $AllowedHosts (or to an IP or internal name) stops before it is asked.
    param([string]$Url, [string]$Path, [string]$Token = '', $AllowedHosts = $null, [string]$Status = '내려받는 중',
        [string]$Detail = '', [string]$Kind = '', [long]$Files = -1, [long]$FilesTotal = -1)
    $url = $Url
    $redirects = 0
    $offset = [long]0
    $total = [long]-1
    $stream = [IO.File]::Create($Path)
    try {
        Write-EngineProgress -Status $Status -Detail $Detail -Percent 0 -Bytes 0 -Files $Files -FilesTotal $FilesTotal -Kind $Kind
        while ($true) {
            Assert-EngineNotCancelled
            $range = 'bytes=' + $offset + '-' + ($offset + $script:UpdateChunkBytes - 1)
            try { $reply = Invoke-EngineWebRequest -Uri $url -Range $range -Token $Token -MaximumRedirection 0 -TimeoutSec 300 }
            catch { Stop-EngineAction -Message ('파일을 받지 못했습니다: 서버에 연결하지 못했습니다 (' + ([Uri]$url).Host + '): ' + $_.Exception.Message) }
            $code = [int]$reply.StatusCode
            if ($code -ge 300 -and $code -lt 400 -and $reply.Location) {
                if (++$redirects -gt 10) { Stop-EngineAction -Message ('파일을 받지 못했습니다: 다른 주소로 너무 많이 이동합니다 (' + $Url + ')') }
                $next = ([Uri]$reply.Location).Host.ToLowerInvariant()
                if ($null -ne $AllowedHosts -and ((Test-EngineInternalHost $next) -or -not (Test-EngineAllowedHost $AllowedHosts $next))) {
                    Stop-EngineAction -Message ('받을 파일 주소가 허용되지 않은 호스트로 이동해 받지 않았습니다: ' + $next)
                }
                $url = $reply.Location
                continue
            }
            $bytes = $reply.Bytes
            if ($null -eq $bytes) { $bytes = New-Object byte[] 0 }
            if ($code -eq 416 -and $offset -eq 0) { break }
            if ($code -eq 200) {
                # The server sends the whole file at once.
                $stream.SetLength(0)
                $stream.Write($bytes, 0, $bytes.Length)
                $offset = $bytes.Length
                $total = $offset
                break
            }
            if ($code -ne 206) { Stop-EngineAction -Message ('파일을 받지 못했습니다: HTTP ' + $code + ' ' + (Get-EngineHttpReason $code) + ' (' + $url + ')') }
            $match = [regex]::Match([string]$reply.Headers['Content-Range'], '/(\d+)\s*$')
            if ($match.Success) { $total = [long]$match.Groups[1].Value }
            $stream.Write($bytes, 0, $bytes.Length)
            $offset += $bytes.Length
            if ($bytes.Length -eq 0 -or ($total -ge 0 -and $offset -ge $total)) { break }
            $percent = -1
            if ($total -gt 0) { $percent = [int][Math]::Floor($offset * 100.0 / $total) }
            Write-EngineProgress -Status $Status -Detail $Detail -Percent $percent -Bytes $offset -BytesTotal $total -Files $Files -FilesTotal $FilesTotal -Kind $Kind
        }
    }
    finally { $stream.Dispose() }
    Write-EngineProgress -Status $Status -Detail $Detail -Percent 100 -Bytes $offset -BytesTotal $offset -Files $Files -FilesTotal $FilesTotal -Kind $Kind
    return @{ Url = $url; Size = $offset }
}

function Add-UpdateZipSupport {
    if ($null -eq ('System.IO.Compression.ZipFile' -as [type])) {
        Add-Type -AssemblyName System.IO.Compression
        Add-Type -AssemblyName System.IO.Compression.FileSystem
    }
}

function Save-UpdateAsset {
    # Downloads one file the source picked into $Folder under its own name. A Chocolatey package gives the
    # file at ChocolateyPayloadPath inside it (the package's scripts are never run). A SHA-256 the source
    # publishes must match. Returns the file's path.
    param($App, $Asset, [string]$Folder, [string]$Token, [string]$Detail, [string]$Kind = '', [long]$Files = -1, [long]$FilesTotal = -1)
    $name = Get-UpdateFileName $Asset
    $path = [IO.Path]::Combine($Folder, $name)
    $allowed = Get-UpdateAllowedHosts $App
    if ($null -ne $allowed) { $allowed = @($allowed) + ([Uri]$Asset.Url).Host.ToLowerInvariant() }
    $chocolatey = Test-UpdateSame (Get-EngineText $App 'SourceType') 'Chocolatey'
    $target = $path
    if ($chocolatey) { $target = [IO.Path]::Combine($Folder, '.package.nupkg') }
    [void](Save-UpdateDownload -Url $Asset.Url -Path $target -Token $Token -AllowedHosts $allowed -Detail $Detail -Kind $Kind -Files $Files -FilesTotal $FilesTotal)
    $expected = ([string]$Asset.Sha256).Trim()
    if ($expected.Length -gt 0 -and -not (Test-UpdateSame (Get-UpdateSha256 $target) $expected)) {
        Stop-EngineAction -Message ('받은 파일의 SHA-256이 출처에 적힌 값과 다릅니다: ' + $name)
    }
    if ($chocolatey) {
        $inside = (Get-EngineText $App 'ChocolateyPayloadPath').Replace('\', '/').Trim('/')
        if ($inside.Length -eq 0) { Stop-EngineAction -Message 'Chocolatey 패키지에서 쓸 파일(ChocolateyPayloadPath)이 정해져 있지 않습니다.' }
        Add-UpdateZipSupport
        $zip = [IO.Compression.ZipFile]::OpenRead($target)
        try {
            $entry = $null
            foreach ($item in $zip.Entries) {
                if (Test-UpdateSame ([Uri]::UnescapeDataString($item.FullName).Replace('\', '/')) $inside) { $entry = $item; break }
            }
            if ($null -eq $entry) { Stop-EngineAction -Message ('Chocolatey 패키지에 ' + $inside + ' 파일이 없습니다.') }
            $reader = $entry.Open()
            $output = [IO.File]::Create($path)
            try { $reader.CopyTo($output) } finally { $output.Dispose(); $reader.Dispose() }
        }
        finally { $zip.Dispose() }
        Remove-UpdateItem $target
    }
    return $path
}

# ---- unpacking (no installer is ever run) -------------------------------------------------------

function ConvertTo-UpdateArgument {
    # One argument of a Windows command line, quoted as CommandLineToArgvW reads it back.
    param([string]$Value)
    if ($Value.Length -gt 0 -and $Value -notmatch '[\s"]') { return $Value }
    $quoted = [regex]::Replace($Value, '(\\*)"', '$1$1\"')
    $quoted = [regex]::Replace($quoted, '(\\+)$', '$1$1')
    return '"' + $quoted + '"'
}

function Invoke-UpdateTool {
    # Runs an unpacking tool and waits for it; a cancel stops it. Returns @{ Exit; Output }.
    param([string]$Path, [string[]]$Arguments)
    $info = New-Object System.Diagnostics.ProcessStartInfo
    $info.FileName = $Path
    $info.Arguments = (@($Arguments | ForEach-Object { ConvertTo-UpdateArgument $_ }) -join ' ')
    $info.UseShellExecute = $false
    $info.CreateNoWindow = $true
    $info.RedirectStandardInput = $true
    $info.RedirectStandardOutput = $true
    $info.RedirectStandardError = $true
    $process = [System.Diagnostics.Process]::Start($info)
    try {
        # A password prompt reads the closed input and fails instead of waiting.
        $process.StandardInput.Close()
        $output = $process.StandardOutput.ReadToEndAsync()
        $errors = $process.StandardError.ReadToEndAsync()
        while (-not $process.WaitForExit(200)) {
            if (Test-EngineCancelRequested) {
                try { $process.Kill() } catch { }
                if (-not $process.WaitForExit(5000)) { $script:UpdateToolUncertain = $true }
                Assert-EngineNotCancelled
            }
        }
        $process.WaitForExit()
        $text = ([string]$output.Result + "`n" + [string]$errors.Result).Trim()
        return @{ Exit = $process.ExitCode; Output = $text }
    }
    finally { $process.Dispose() }
}

function Get-UpdateToolTail {
    # The last lines a tool wrote, for a failure message.
    param([string]$Output)
    $lines = @($Output.Split("`n") | ForEach-Object { $_.Trim() } | Where-Object { $_.Length -gt 0 })
    if ($lines.Count -eq 0) { return '' }
    return (($lines | Select-Object -Last 3) -join ' / ')
}

function Find-UpdateTool {
    # A tool's full path from Settings, '' when it is not set or not there.
    param($Settings, [string]$Key, [string]$Default = '')
    $value = ([string](Get-EngineValue $Settings $Key $Default)).Trim()
    if ($value.Length -eq 0) { return '' }
    $path = Resolve-EnginePath ([Environment]::ExpandEnvironmentVariables($value))
    if ([IO.File]::Exists($path)) { return $path }
    return ''
}

function Get-UpdateTool {
    # As Find-UpdateTool; a missing tool stops with ErrorKind ArchiveToolMissing.
    param($Settings, [string]$Key, [string]$Caption, [string]$Default = '')
    $path = Find-UpdateTool $Settings $Key $Default
    if ($path.Length -eq 0) {
        $value = ([string](Get-EngineValue $Settings $Key $Default)).Trim()
        if ($value.Length -eq 0) { $value = '(비어 있음)' }
        Stop-EngineAction -Message ($Caption + ' 도구를 찾을 수 없습니다: ' + $value) -ErrorCode 'ArchiveToolMissing'
    }
    return $path
}

function Test-UpdateArchive {
    # True when 7-Zip reads the file as an archive (its list runs without an error).
    param([string]$SevenZip, [string]$File, [string]$Password = '')
    return (Invoke-UpdateTool $SevenZip @('l', '-y', ('-p' + $Password), '--', $File)).Exit -eq 0
}

function Expand-UpdateArchive {
    # Unpacks an archive into $Target: with Bandizip when its path is set (7-Zip when that fails), else 7-Zip.
    param($Settings, [string]$SevenZip, [string]$File, [string]$Target, [string]$Name, [string]$Password = '')
    $bandizip = Find-UpdateTool $Settings 'BandizipPath'
    if ($bandizip.Length -gt 0) {
        $arguments = @('x', '-y', '-aoa', ('-o:' + $Target))
        if ($Password.Length -gt 0) { $arguments += '-p:' + $Password }
        $run = Invoke-UpdateTool $bandizip ($arguments + $File)
        if ($run.Exit -eq 0) { return }
        Write-EngineLog ('Bandizip failed (' + $Name + '), 7-Zip next: ' + (Get-UpdateToolTail $run.Output))
        Remove-UpdateItem $Target
        [void][IO.Directory]::CreateDirectory($Target)
    }
    $run = Invoke-UpdateTool $SevenZip @('x', '-y', ('-p' + $Password), ('-o' + $Target), '--', $File)
    if ($run.Exit -ne 0) {
        Stop-EngineAction -Message ('압축을 풀지 못했습니다 (' + $Name + '): ' + (Get-UpdateToolTail $run.Output)) -ErrorCode 'ArchiveToolFailed'
    }
}

function Get-UpdateInstallMode {
    # The mode in the order of the editor's InstallModeChoiceOf: a portable preparation means Auto, then
    # SingleFile, innounp, lessmsi, Archive (or Auto with ForceExtract), Auto.
    param($App)
    if ((Get-EngineText $App 'PortablePrepare').Length -gt 0) { return 'Auto' }
    $mode = Get-EngineText $App 'InstallMode' 'Auto'
    if (Test-UpdateSame $mode 'SingleFile') { return 'SingleFile' }
    if (Test-EngineFlag (Get-EngineValue $App 'UseInnounp' $false)) { return 'Innounp' }
    if (Test-EngineFlag (Get-EngineValue $App 'UseLessmsi' $false)) { return 'Lessmsi' }
    if ((Test-UpdateSame $mode 'Archive') -or (Test-EngineFlag (Get-EngineValue $App 'ForceExtract' $false))) { return 'Archive' }
    return 'Auto'
}

function Get-UpdateArchivePassword {
    # ArchivePasswordMode Page: the public password on the Website page, read again each time ("암호: x");
    # Stored: ArchivePasswordProtected, protected for the Windows user. '' = none. Never logged or shown.
    param($App)
    $mode = Get-EngineText $App 'ArchivePasswordMode'
    if (Test-UpdateSame $mode 'Page') {
        $url = Get-EngineText $App 'WebsitePageUrl'
        if ($url.Length -eq 0) { Stop-EngineAction -Message '압축 파일 암호를 읽을 Website 페이지 주소가 없습니다.' }
        $text = ConvertTo-EnginePageText ([string](Invoke-EngineSourceRequest -Url $url -What 'Website 페이지 (압축 파일 암호)').Text)
        $found = [regex]::Match($text, '(?im)^([^\n:]*(?:password|암호|비밀번호)[^\n:]*)[:：]\s*(\S+)')
        if (-not $found.Success) { Stop-EngineAction -Message 'Website 페이지에서 압축 파일 암호를 찾지 못했습니다.' }
        return $found.Groups[2].Value
    }
    if (Test-UpdateSame $mode 'Stored') {
        $blob = Get-EngineText $App 'ArchivePasswordProtected'
        if ($blob.Length -eq 0 -or -not (Test-EngineWindowsProtection)) { Stop-EngineAction -Message '저장된 압축 파일 암호를 읽을 수 없습니다. 프로그램 설정에서 암호를 다시 입력해 주세요.' }
        $bytes = [System.Security.Cryptography.ProtectedData]::Unprotect([Convert]::FromBase64String($blob), $null,
            [System.Security.Cryptography.DataProtectionScope]::CurrentUser)
        return $script:EngineUtf8.GetString($bytes)
    }
    return ''
}

function Remove-UpdateInstallerTemp {
    # Leaves out the folders an installer makes for itself ($PLUGINSDIR, $TEMP, {tmp}); notes each one.
    param([string]$Root, $State)
    foreach ($name in $script:UpdateInstallerTemp) {
        $path = [IO.Path]::Combine($Root, $name)
        if ([IO.Directory]::Exists($path) -or [IO.File]::Exists($path)) {
            Remove-UpdateItem $path
            if (-not $State.Dropped.Contains($name)) { $State.Dropped.Add($name) }
        }
    }
}

function Expand-UpdateInno {
    # innounp takes the files out of an Inno Setup installer; the program's files are those under {app}.
    # Returns the folder with them, '' when the file is no Inno Setup installer.
    param([string]$Innounp, [string]$File, [string]$Target, $State)
    $run = Invoke-UpdateTool $Innounp @('-x', ('-d' + $Target), '-y', $File)
    if ($run.Exit -ne 0) {
        Write-EngineLog ('innounp: ' + (Get-UpdateToolTail $run.Output))
        return ''
    }
    Remove-UpdateInstallerTemp $Target $State
    $app = [IO.Path]::Combine($Target, '{app}')
    if ([IO.Directory]::Exists($app)) { return $app }
    return $Target
}

function Expand-UpdateNested {
    # InstallerExtract: when every unpacked file is one EXE, an Inno Setup or 7-Zip installer is unpacked
    # once more (never run). Returns the folder with its files, or '' when the EXE stays as it is.
    param($Settings, [string]$Root, [string]$Work, $State)
    $files = @([IO.Directory]::GetFiles($Root, '*', [IO.SearchOption]::AllDirectories))
    if ($files.Count -ne 1 -or -not $files[0].EndsWith('.exe', [StringComparison]::OrdinalIgnoreCase)) { return '' }
    $inner = [IO.Path]::Combine($Work, 'installer-' + (++$State.Count))
    [void][IO.Directory]::CreateDirectory($inner)
    $innounp = Find-UpdateTool $Settings 'InnounpPath'
    if ($innounp.Length -gt 0) {
        $result = Expand-UpdateInno $innounp $files[0] $inner $State
        if ($result.Length -gt 0) { return $result }
        Remove-UpdateItem $inner
        [void][IO.Directory]::CreateDirectory($inner)
    }
    $sevenZip = Find-UpdateTool $Settings '7ZipPath'
    if ($sevenZip.Length -gt 0 -and (Test-UpdateArchive $sevenZip $files[0])) {
        $run = Invoke-UpdateTool $sevenZip @('x', '-y', ('-o' + $inner), '--', $files[0])
        if ($run.Exit -eq 0) {
            Remove-UpdateInstallerTemp $inner $State
            return $inner
        }
    }
    Remove-UpdateItem $inner
    return ''
}

function Expand-UpdateAsset {
    # One downloaded file unpacked (or copied) into $Tree as the app's install mode says; nothing is run.
    # $State collects Dropped (installer temp folders), Choices and Excluded (duplicate paths); its Held
    # says why the program is put on hold.
    param($App, $Settings, [string]$File, [string]$Name, [string]$Tree, [string]$Work, $State)
    $mode = Get-UpdateInstallMode $App
    $out = [IO.Path]::Combine($Work, 'unpack-' + (++$State.Count))
    [void][IO.Directory]::CreateDirectory($out)
    $root = $out
    $extension = [IO.Path]::GetExtension($Name).ToLowerInvariant()
    $paf = $Name.EndsWith('.paf.exe', [StringComparison]::OrdinalIgnoreCase)
    if (-not $paf -and ($mode -eq 'SingleFile' -or ($mode -eq 'Auto' -and $script:UpdateArchiveExtensions -notcontains $extension))) {
        # Copied as it is.
        [void][IO.Directory]::CreateDirectory($Tree)
        [IO.File]::Copy($File, [IO.Path]::Combine($Tree, $Name), $true)
        return
    }
    if (-not $paf -and $mode -eq 'Innounp') {
        $root = Expand-UpdateInno (Get-UpdateTool $Settings 'InnounpPath' 'innounp') $File $out $State
        if ($root.Length -eq 0) { Stop-EngineAction -Message ('Inno Setup 설치 파일이 아니거나 innounp로 풀지 못했습니다: ' + $Name) -ErrorCode 'ArchiveToolFailed' }
    }
    elseif (-not $paf -and $mode -eq 'Lessmsi') {
        $lessmsi = Get-UpdateTool $Settings 'LessmsiPath' 'lessmsi' 'Unpack\lessmsi\lessmsi.exe'
        $run = Invoke-UpdateTool $lessmsi @('x', $File, ($out + [IO.Path]::DirectorySeparatorChar))
        if ($run.Exit -ne 0) {
            Stop-EngineAction -Message ('MSI 파일이 아니거나 lessmsi로 풀지 못했습니다 (' + $Name + '): ' + (Get-UpdateToolTail $run.Output)) -ErrorCode 'ArchiveToolFailed'
        }
        $source = [IO.Path]::Combine($out, 'SourceDir')
        if ([IO.Directory]::Exists($source)) { $root = $source }
    }
    else {
        # Archive, Auto with an archive's extension, and PortableApps packages: 7-Zip lists, then unpacks.
        $sevenZip = Get-UpdateTool $Settings '7ZipPath' '7-Zip'
        if (-not (Test-UpdateArchive $sevenZip $File $State.Password)) {
            Stop-EngineAction -Message ('압축 파일이 아니어서 풀지 않았습니다 (설치 폴더는 바뀌지 않았습니다): ' + $Name)
        }
        $groups = Get-UpdateZipGroups $File
        if ($paf) {
            # A PortableApps package is always unpacked with 7-Zip.
            $run = Invoke-UpdateTool $sevenZip @('x', '-y', ('-o' + $out), '--', $File)
            if ($run.Exit -ne 0) { Stop-EngineAction -Message ('PortableApps 패키지를 7-Zip으로 풀지 못했습니다 (' + $Name + '): ' + (Get-UpdateToolTail $run.Output)) -ErrorCode 'ArchiveToolFailed' }
        }
        else { Expand-UpdateArchive $Settings $sevenZip $File $out $Name $State.Password }
        if ($groups.Count -gt 0) {
            Resolve-UpdateDuplicates -App $App -Groups $groups -FileName $Name -Layer 'asset' -Root $out -State $State
            if ($State.Held.Length -gt 0) { return }
        }
        if ((Test-EngineFlag (Get-EngineValue $App 'InstallerExtract' $false))) {
            $nested = Expand-UpdateNested $Settings $out $Work $State
            if ($nested.Length -gt 0) { $root = $nested }
        }
    }
    Copy-UpdateTree $root $Tree
}

# ---- duplicate paths inside an archive ------------------------------------------------------------

function Get-UpdateZipGroups {
    # The paths a zip archive holds more than once with different content; each member with its order,
    # size, SHA-256, a short text preview and its bytes. Other archive kinds give none.
    param([string]$File)
    $groups = New-Object System.Collections.Generic.List[object]
    Add-UpdateZipSupport
    try { $zip = [IO.Compression.ZipFile]::OpenRead($File) } catch { return , $groups.ToArray() }
    try {
        $byPath = [ordered]@{}
        foreach ($entry in $zip.Entries) {
            $path = $entry.FullName.Replace('/', '\').Trim('\')
            if ($path.Length -eq 0 -or $entry.FullName.EndsWith('/')) { continue }
            $key = $path.ToLowerInvariant()
            if (-not $byPath.Contains($key)) { $byPath[$key] = New-Object System.Collections.Generic.List[object] }
            $byPath[$key].Add($entry)
        }
        foreach ($key in $byPath.Keys) {
            $entries = $byPath[$key]
            if ($entries.Count -lt 2) { continue }
            $members = New-Object System.Collections.Generic.List[object]
            $hashes = @{}
            foreach ($entry in $entries) {
                $memory = New-Object IO.MemoryStream
                $reader = $entry.Open()
                try { $reader.CopyTo($memory) } finally { $reader.Dispose() }
                $bytes = $memory.ToArray()
                $sha = [System.Security.Cryptography.SHA256]::Create()
                $hash = -join ($sha.ComputeHash($bytes) | ForEach-Object { $_.ToString('X2') })
                $sha.Dispose()
                $hashes[$hash] = $true
                $preview = ''
                if ([Array]::IndexOf($bytes, [byte]0) -lt 0) {
                    $text = $script:EngineUtf8.GetString($bytes, 0, [Math]::Min($bytes.Length, 400))
                    $preview = $text.Substring(0, [Math]::Min($text.Length, 200))
                }
                $members.Add([ordered]@{ Order = $members.Count + 1; Size = [long]$bytes.Length; Sha256 = $hash; Preview = $preview; Bytes = $bytes })
            }
            if ($hashes.Count -gt 1) { $groups.Add([ordered]@{ Path = $entries[0].FullName.Replace('/', '\').Trim('\'); Members = $members.ToArray() }) }
        }
    }
    finally { $zip.Dispose() }
    return , $groups.ToArray()
}

function Get-UpdateInstallRelative {
    # Where an archive path lands in the install folder: after the one-level move-up and the promoted folder.
    param($App, [string]$Root, [string]$Path)
    $path = $Path
    $entries = @(Get-UpdateEntries $Root)
    if ((Test-EngineFlag (Get-EngineValue $App 'MoveDirUp' $false)) -and $entries.Count -eq 1 -and [IO.Directory]::Exists($entries[0])) {
        $top = [IO.Path]::GetFileName($entries[0]) + '\'
        if ($path.StartsWith($top, [StringComparison]::OrdinalIgnoreCase)) { $path = $path.Substring($top.Length) }
    }
    $promote = (Get-EngineText $App 'PromoteFolder').Replace('/', '\').Trim('\') + '\'
    if ($promote.Length -gt 1 -and $path.StartsWith($promote, [StringComparison]::OrdinalIgnoreCase)) { $path = $path.Substring($promote.Length) }
    return $path
}

function Resolve-UpdateDuplicates {
    # Each path held more than once is decided by a saved ArchiveDuplicateChoice line (layer:path=SHA256),
    # else by the user (interaction ArchiveDuplicateChoice). The chosen content is written at that path;
    # "exclude" removes it, and its install path joins DeleteItems. Without an answer the program is held.
    param($App, [object[]]$Groups, [string]$FileName, [string]$Layer, [string]$Root, $State)
    $saved = @{}
    foreach ($line in ([string](Get-EngineValue $App 'ArchiveDuplicateChoice' '')).Split([char[]]"`r`n")) {
        $text = $line.Trim()
        $equals = $text.LastIndexOf('=')
        if ($equals -le 0) { continue }
        $lineLayer = 'asset'
        $path = $text.Substring(0, $equals)
        $prefix = [regex]::Match($path, '^(asset|installer|package):')
        if ($prefix.Success) { $lineLayer = $prefix.Groups[1].Value; $path = $path.Substring($prefix.Length) }
        $saved[$lineLayer + '|' + $path.Trim().Replace('/', '\').TrimStart('\').ToLowerInvariant()] = $text.Substring($equals + 1).Trim().ToUpperInvariant()
    }
    $decided = @{}
    $open = New-Object System.Collections.Generic.List[object]
    foreach ($group in $Groups) {
        $key = $Layer + '|' + $group.Path.ToLowerInvariant()
        $pick = $null
        if ($saved.ContainsKey($key)) { foreach ($member in $group.Members) { if ($member.Sha256 -eq $saved[$key]) { $pick = $member } } }
        if ($null -ne $pick) { $decided[$group.Path] = $pick } else { $open.Add($group) }
    }
    if ($open.Count -gt 0) {
        $question = @(foreach ($group in $open) {
            [ordered]@{
                Path = $group.Path; Layer = $Layer; InstallPath = (Get-UpdateInstallRelative $App $Root $group.Path); InstallPathWhy = ''
                Members = @(foreach ($member in $group.Members) { [ordered]@{ Order = $member.Order; Size = $member.Size; Sha256 = $member.Sha256; Preview = $member.Preview } })
            }
        })
        $held = '같은 경로로 풀리는 파일 중 설치할 파일을 고르지 않아 보류했습니다: ' + (@($open | ForEach-Object { $_.Path }) -join ', ')
        $reply = Request-EngineInteraction -Kind 'ArchiveDuplicateChoice' -Title '같은 경로의 파일이 여러 개 있음' `
            -Message ('받은 파일 ' + $FileName + ' 안에 같은 경로로 풀리는 내용이 다른 파일이 있습니다. 설치할 파일을 골라 주세요.') `
            -Data ([ordered]@{ Name = (Get-EngineText $App 'Name'); FileName = $FileName; GroupsJson = (ConvertTo-EngineJson -Value $question -Compress) })
        if (-not $reply.Accepted) { $State.Held = $held; return }
        $answers = @()
        try { $answers = @($reply.Answer | ConvertFrom-Json) } catch { }
        foreach ($group in $open) {
            $choice = ''
            foreach ($answer in $answers) {
                if (Test-UpdateSame ([string](Get-EngineValue $answer 'Path' '')).Replace('/', '\').Trim('\') $group.Path) { $choice = ([string](Get-EngineValue $answer 'Choice' '')).Trim() }
            }
            if (Test-UpdateSame $choice 'exclude') {
                $decided[$group.Path] = 'exclude'
                $State.Excluded.Add((Get-UpdateInstallRelative $App $Root $group.Path))
                $State.Choices.Add(@{ Layer = $Layer; Path = $group.Path; Sha256 = '' })
                continue
            }
            $pick = $null
            foreach ($member in $group.Members) { if (Test-UpdateSame $member.Sha256 $choice) { $pick = $member } }
            if ($null -eq $pick) { $State.Held = $held; return }
            $decided[$group.Path] = $pick
            $State.Choices.Add(@{ Layer = $Layer; Path = $group.Path; Sha256 = $pick.Sha256 })
        }
    }
    foreach ($path in @($decided.Keys)) {
        $target = Join-UpdatePath $Root $path
        if ($decided[$path] -is [string]) { Remove-UpdateItem $target }
        else { [IO.File]::WriteAllBytes($target, [byte[]]$decided[$path].Bytes) }
    }
}

function Merge-UpdateChoices {
    # The answered duplicate choices join the app's ArchiveDuplicateChoice as DuplicateFileChoice.MergeLines
    # writes them (an excluded path adds no line but its install path joins DeleteItems).
    param($App, $State)
    if ($State.Choices.Count -eq 0) { return }
    $lines = New-Object System.Collections.Generic.List[string]
    foreach ($line in ([string](Get-EngineValue $App 'ArchiveDuplicateChoice' '')).Split([char[]]"`r`n")) {
        $text = $line.Trim()
        if ($text.Length -eq 0) { continue }
        $replaced = $false
        foreach ($choice in $State.Choices) {
            $path = $choice.Path.Replace('/', '\').TrimStart('\')
            if ($text.StartsWith($choice.Layer + ':' + $path + '=', [StringComparison]::OrdinalIgnoreCase) -and $text.StartsWith($choice.Layer + ':', [StringComparison]::Ordinal)) { $replaced = $true }
        }
        if (-not $replaced) { $lines.Add($text) }
    }
    foreach ($choice in $State.Choices) {
        if ($choice.Sha256.Length -gt 0) { $lines.Add($choice.Layer + ':' + $choice.Path.Replace('/', '\').TrimStart('\') + '=' + $choice.Sha256.ToUpperInvariant()) }
    }
    Set-EngineValue $App 'ArchiveDuplicateChoice' ($lines.ToArray() -join "`n")
    if ($State.Excluded.Count -gt 0) {
        $delete = New-Object System.Collections.Generic.List[string]
        foreach ($item in (Get-UpdateStrings $App 'DeleteItems')) { $delete.Add($item) }
        foreach ($item in $State.Excluded) { if (-not (Test-UpdateUnder $item $delete.ToArray())) { $delete.Add($item) } }
        Set-EngineValue $App 'DeleteItems' @($delete.ToArray())
    }
}

# ---- layout and placement ------------------------------------------------------------------------

function Set-UpdateLayout {
    # MoveDirUp takes the contents of a single top folder; PromoteFolder puts a sub-folder's contents at the
    # top (a name already there or a missing folder stops the update). Returns the folder with the program.
    param($App, [string]$Tree)
    $root = $Tree
    if (Test-EngineFlag (Get-EngineValue $App 'MoveDirUp' $false)) {
        $entries = @(Get-UpdateEntries $root)
        if ($entries.Count -eq 1 -and [IO.Directory]::Exists($entries[0])) { $root = $entries[0] }
    }
    $promote = Get-EngineText $App 'PromoteFolder'
    if ($promote.Length -gt 0) {
        $folder = Join-UpdatePath $root $promote
        if (-not [IO.Directory]::Exists($folder)) { Stop-EngineAction -Message ('올릴 폴더가 받은 파일 안에 없어 설치하지 않았습니다: ' + $promote) }
        $entries = @(Get-UpdateEntries $folder)
        foreach ($entry in $entries) {
            $target = [IO.Path]::Combine($root, [IO.Path]::GetFileName($entry))
            if ([IO.File]::Exists($target) -or [IO.Directory]::Exists($target)) {
                Stop-EngineAction -Message ("올릴 폴더의 '" + [IO.Path]::GetFileName($entry) + "'와(과) 같은 이름이 받은 파일의 맨 위에 이미 있어 설치하지 않았습니다.")
            }
        }
        foreach ($entry in $entries) {
            $target = [IO.Path]::Combine($root, [IO.Path]::GetFileName($entry))
            if ([IO.Directory]::Exists($entry)) { [IO.Directory]::Move($entry, $target) } else { [IO.File]::Move($entry, $target) }
        }
        [IO.Directory]::Delete($folder)
    }
    return $root
}

function Rename-UpdateFile {
    # RenameOriginal ('*' for the changing part) must match exactly one new file, which takes RenameTarget.
    param($App, [string]$Root)
    $original = Get-EngineText $App 'RenameOriginal'
    $target = Get-EngineText $App 'RenameTarget'
    if ($original.Length -eq 0 -or $target.Length -eq 0) { return }
    $byPath = $original.IndexOfAny([char[]]@('\', '/')) -ge 0
    $hits = @(foreach ($file in [IO.Directory]::GetFiles($Root, '*', [IO.SearchOption]::AllDirectories)) {
        $name = [IO.Path]::GetFileName($file)
        if ($byPath) { $name = Get-UpdateRelative $Root $file }
        if (Test-EngineWildcard $original.Replace('/', '\') $name) { $file }
    })
    if ($hits.Count -ne 1) {
        Stop-EngineAction -Message ("파일 이름 자동 변경 규칙 '" + $original + "'에 맞는 새 파일이 " + $hits.Count + '개라 설치를 멈췄습니다 (1개여야 합니다).')
    }
    $destination = [IO.Path]::Combine([IO.Path]::GetDirectoryName($hits[0]), $target)
    if ($target.IndexOfAny([char[]]@('\', '/')) -ge 0) { $destination = Join-UpdatePath $Root $target }
    if (-not (Test-UpdateSame $destination $hits[0])) {
        Remove-UpdateItem $destination
        [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($destination))
        [IO.File]::Move($hits[0], $destination)
    }
    elseif ($destination -cne $hits[0]) {
        # Only the case of the name changes.
        $temporary = $hits[0] + '.pm-rename'
        [IO.File]::Move($hits[0], $temporary)
        [IO.File]::Move($temporary, $destination)
    }
}

function Complete-UpdatePlacement {
    # In the folder that becomes the install folder: DeleteItems go, CreateFolders are made, and with
    # Settings.MakeVersionFolder=1 an empty " - 버전 <version>" folder replaces the earlier empty ones.
    param($App, $Settings, [string]$Folder, [string]$Version)
    [void](Remove-UpdateListed $Folder (Get-UpdateStrings $App 'DeleteItems'))
    foreach ($item in (Get-UpdateStrings $App 'CreateFolders')) { [void][IO.Directory]::CreateDirectory((Join-UpdatePath $Folder $item)) }
    if ([string](Get-EngineValue $Settings 'MakeVersionFolder' 0) -eq '1') {
        $name = ' - 버전 ' + $Version
        foreach ($bad in [IO.Path]::GetInvalidFileNameChars() + [char[]]'<>:"/\|?*') { $name = $name.Replace([string]$bad, '_') }
        foreach ($entry in [IO.Directory]::GetDirectories($Folder)) {
            $old = [IO.Path]::GetFileName($entry)
            if ($old.StartsWith(' - 버전 ', [StringComparison]::Ordinal) -and $old -ne $name -and @(Get-UpdateEntries $entry).Count -eq 0) { [IO.Directory]::Delete($entry) }
        }
        [void][IO.Directory]::CreateDirectory([IO.Path]::Combine($Folder, $name))
    }
}

function Test-UpdateExpected {
    # Every ExpectedFiles item must be there after the placement.
    param($App, [string]$Folder)
    $missing = @(foreach ($item in (Get-UpdateStrings $App 'ExpectedFiles')) {
        $path = Join-UpdatePath $Folder $item
        if (-not [IO.File]::Exists($path) -and -not [IO.Directory]::Exists($path)) { $item }
    })
    if ($missing.Count -gt 0) { Stop-EngineAction -Message ('설치 후 있어야 할 파일이 없습니다: ' + ($missing -join ', ')) }
}

function Get-UpdateExeVersion {
    # UseExeVersion: the version inside VersionExePath (blank: MainExecutable, else the one EXE at the top
    # or the one named like the program). '' when none can be read.
    param($App, [string]$Folder)
    $relative = Get-EngineText $App 'VersionExePath'
    if ($relative.Length -eq 0) { $relative = Get-EngineText $App 'MainExecutable' }
    $path = ''
    if ($relative.Length -gt 0) { $path = Join-UpdatePath $Folder $relative }
    else {
        $exes = @([IO.Directory]::GetFiles($Folder, '*.exe'))
        $named = @($exes | Where-Object { [IO.Path]::GetFileNameWithoutExtension($_) -like ('*' + (Get-EngineText $App 'Name').Replace(' ', '') + '*') })
        if ($exes.Count -eq 1) { $path = $exes[0] } elseif ($named.Count -eq 1) { $path = $named[0] }
    }
    if ($path.Length -eq 0 -or -not [IO.File]::Exists($path)) { return '' }
    try { $info = [System.Diagnostics.FileVersionInfo]::GetVersionInfo($path) } catch { return '' }
    foreach ($value in @($info.FileVersion, $info.ProductVersion)) {
        $text = ([string]$value).Trim() -replace '\s*,\s*', '.'
        if ($text -match '^\d') { return $text }
    }
    return ''
}

function Stop-UpdateProcesses {
    # Closes the programs running from the install folder: those named in ProcessName, or all ($All: Safe
    # mode and clean installs); a program that does not close is killed. $false when one may still run.
    param([string]$Install, [string[]]$Names, [bool]$All)
    if (-not $All -and $Names.Count -eq 0) { return $true }
    $prefix = $Install.TrimEnd([IO.Path]::DirectorySeparatorChar) + [IO.Path]::DirectorySeparatorChar
    $wanted = @($Names | ForEach-Object { [regex]::Replace($_, '(?i)\.exe$', '') })
    $confirmed = $true
    foreach ($process in @(Get-Process)) {
        $path = ''
        try { $path = [string]$process.Path } catch { }
        if ($process.Id -eq $PID -or $path.Length -eq 0 -or -not $path.StartsWith($prefix, [StringComparison]::OrdinalIgnoreCase)) { continue }
        if (-not $All -and @($wanted | Where-Object { Test-UpdateSame $_ $process.ProcessName }).Count -eq 0) { continue }
        Write-EngineLog ('closing ' + $process.ProcessName + ' (' + $process.Id + ') ' + $path)
        try { [void]$process.CloseMainWindow() } catch { }
        if (-not $process.WaitForExit(3000)) {
            try { $process.Kill() } catch { }
            if (-not $process.WaitForExit(5000)) { $confirmed = $false }
        }
    }
    return $confirmed
}

function Get-UpdateSelectorFingerprint {
    # A hash of the settings that decide which file is installed and how (SelectorFingerprint).
    param($App)
    $text = New-Object System.Text.StringBuilder
    foreach ($key in $script:UpdateSelectorKeys) {
        $value = Get-EngineValue $App $key $null
        if ($null -ne $value) { [void]$text.Append($key + '=' + (ConvertTo-EngineJson -Value $value -Compress) + "`n") }
    }
    return Get-UpdateTextHash $text.ToString()
}

function Save-UpdateRecord {
    # The record of a finished placement, written to config.json: the commit point of an update.
    param($Job, [string]$Folder, $Placed)
    $app = $Job.App
    $installed = $Job.Version
    if (Test-EngineFlag (Get-EngineValue $app 'UseExeVersion' $false)) {
        $exe = Get-UpdateExeVersion $app $Folder
        if ($exe.Length -gt 0) { $installed = $exe }
        else { $Job.Row.VersionNote = 'EXE에서 버전을 읽지 못해 출처의 버전을 기록했습니다.' }
    }
    Merge-UpdateChoices $app $Job.State
    Set-EngineValue $app 'CurrentVersion' $installed
    Set-EngineValue $app 'LastTransactionId' $Job.Txn
    Set-EngineValue $app 'LastUpdateUtc' ([DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ssZ'))
    Set-EngineValue $app 'ReleaseId' ([string]$Job.Source.ReleaseId)
    Set-EngineValue $app 'AssetFingerprint' $Job.Fingerprint
    Set-EngineValue $app 'SelectorFingerprint' (Get-UpdateSelectorFingerprint $app)
    Set-EngineValue $app 'SelectorChange' ''
    Set-EngineValue $app 'SourceVersion' $Job.Version
    Set-EngineValue $app 'RollbackPath' ''
    $files = @($Placed | Sort-Object -Unique)
    Set-EngineValue $app 'InstalledManifest' ([ordered]@{ Files = $files })
    Write-EngineConfig $Job.Config
    $Job.Installed = $installed
}

function Undo-UpdateTransaction {
    # Puts the program folder back as a txn- record describes it: the rollback copy returns, a first
    # install's new folder goes, the staging folder goes. It may run again after an interruption.
    param($Journal)
    $install = [string]$Journal.InstallPath
    $rollback = [string]$Journal.RollbackPath
    if ([IO.Directory]::Exists($rollback)) {
        Remove-UpdateItem $install
        [IO.Directory]::Move($rollback, $install)
    }
    elseif (-not [bool]$Journal.InstallExisted -and @('Swapping', 'Swapped') -contains [string]$Journal.Phase) { Remove-UpdateItem $install }
    Remove-UpdateItem ([string]$Journal.StagePath)
}

function Invoke-UpdateSafe {
    # Safe: the new tree is prepared beside the install folder (a copy of it plus the new files, or for a
    # clean install the new files plus PreserveItems), then the two swap under a txn- record; any failure
    # puts the previous folder back.
    param($Job)
    $install = $Job.Install
    $existed = [IO.Directory]::Exists($install)
    $journal = [ordered]@{
        Kind = 'txn'; Id = $Job.Txn; AppId = [string](Get-EngineValue $Job.App 'Id' ''); Name = $Job.Name; InstallPath = $install
        StagePath = ($install + '.pm-stage-' + $Job.Txn); RollbackPath = ($install + '.pm-rollback-' + $Job.Txn)
        InstallExisted = $existed; Phase = 'Staging'; Utc = [DateTime]::UtcNow.ToString('o')
    }
    $journalPath = Get-UpdateJournalPath ('txn-' + $Job.Txn + '.json')
    $preserve = Get-UpdateStrings $Job.App 'PreserveItems'
    $placed = New-Object System.Collections.Generic.List[string]
    Write-UpdateJson $journalPath $journal
    try {
        Write-EngineProgress -Status '새 파일 준비 중' -Detail $Job.Name
        if ($existed -and -not $Job.Clean) { Copy-UpdateTree $install $journal.StagePath -Cancellable }
        Copy-UpdateTree $Job.New $journal.StagePath -Preserve $preserve -Placed $placed -Cancellable
        if ($existed -and $Job.Clean) { Copy-UpdateItems $install $journal.StagePath $preserve }
        Complete-UpdatePlacement $Job.App $Job.Settings $journal.StagePath $Job.Version
        Assert-EngineNotCancelled
    }
    catch {
        Remove-UpdateItem $journal.StagePath
        Remove-UpdateJournal $journalPath
        throw
    }
    Write-EngineProgress -Status '설치 반영 중' -Detail $Job.Name
    Enter-EngineCommit
    try {
        try {
            $journal.Phase = 'Swapping'
            Write-UpdateJson $journalPath $journal
            if ($existed) { [IO.Directory]::Move($install, $journal.RollbackPath) }
            else { [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($install)) }
            [IO.Directory]::Move($journal.StagePath, $install)
            $journal.Phase = 'Swapped'
            Write-UpdateJson $journalPath $journal
            Test-UpdateExpected $Job.App $install
            Save-UpdateRecord $Job $install $placed
        }
        catch {
            $problem = $_.Exception.Message
            try { Undo-UpdateTransaction $journal }
            catch {
                $Job.Batch.RecoveryRequired = $true
                Stop-EngineAction -Message ($problem + "`n이전 설치본으로 되돌리지 못했습니다: " + $_.Exception.Message + "`n다음에 시작할 때 기록대로 복구합니다.")
            }
            Remove-UpdateJournal $journalPath
            Stop-EngineAction -Message ($problem + "`n설치 폴더는 이전 상태로 되돌렸습니다.")
        }
    }
    finally { Exit-EngineCommit }
    try {
        Remove-UpdateItem $journal.RollbackPath
        Remove-UpdateJournal $journalPath
    }
    catch {
        # The record stays: the next start removes the rollback copy of this finished update.
        $Job.Row.CleanupPending = $true
        $Job.Row.CleanupReasonText = '복구용 폴더를 지우지 못했습니다: ' + $journal.RollbackPath + ' (' + $_.Exception.Message + ')'
    }
}

function Invoke-UpdateDirect {
    # Direct: the new files are written over the install folder (existing PreserveItems stay); DirectClean
    # empties it first, keeping PreserveItems aside. A direct- record marks the stretch: what stops in it
    # cannot be undone, so the program's next update runs in Safe mode.
    param($Job)
    $install = $Job.Install
    $journalPath = Get-UpdateJournalPath ('direct-' + $Job.Txn + '.json')
    $preserve = Get-UpdateStrings $Job.App 'PreserveItems'
    $placed = New-Object System.Collections.Generic.List[string]
    Write-EngineProgress -Status '설치 반영 중' -Detail $Job.Name
    Enter-EngineCommit
    try {
        Write-UpdateJson $journalPath ([ordered]@{
            Kind = 'direct'; Id = $Job.Txn; AppId = [string](Get-EngineValue $Job.App 'Id' ''); Name = $Job.Name; InstallPath = $install
            Utc = [DateTime]::UtcNow.ToString('o')
        })
        try {
            if ($Job.Clean -and [IO.Directory]::Exists($install)) {
                $kept = [IO.Path]::Combine($Job.Work, 'preserved')
                Copy-UpdateItems $install $kept $preserve
                foreach ($entry in (Get-UpdateEntries $install)) { Remove-UpdateItem $entry }
                Copy-UpdateTree $Job.New $install -Placed $placed
                Copy-UpdateItems $kept $install $preserve
            }
            else { Copy-UpdateTree $Job.New $install -Preserve $preserve -Placed $placed }
            Complete-UpdatePlacement $Job.App $Job.Settings $install $Job.Version
            Test-UpdateExpected $Job.App $install
            Save-UpdateRecord $Job $install $placed
        }
        catch {
            $problem = $_.Exception.Message
            Set-UpdateRepair $Job.App $install $true
            Remove-UpdateJournal $journalPath
            Stop-EngineAction -Message ($problem + "`n빠른 덮어쓰기 도중 멈춰 설치 폴더가 일부만 바뀌었을 수 있습니다. 다음 업데이트는 '안전 교체 및 자동 복구' 방식으로 진행합니다.")
        }
        Remove-UpdateJournal $journalPath
    }
    finally { Exit-EngineCommit }
}

# ---- the batch ----------------------------------------------------------------------------------

function Test-UpdateCancelled {
    param($ErrorRecord)
    $exception = $ErrorRecord.Exception
    while ($null -ne $exception) {
        if ($exception.Data.Contains('Cancelled')) { return $true }
        $exception = $exception.InnerException
    }
    return $false
}

function Get-UpdateTargets {
    # The requested rows (Indices with ExpectedNames), each once, in the order of UpdateOrder.Compare (the
    # display name in Korean order, then the position). A bad index or a changed name refuses them all.
    param($Config, $Data, [string]$Refusal)
    $apps = Get-EngineList $Config 'Apps'
    $indices = Get-EngineList $Data 'Indices'
    $names = Get-EngineList $Data 'ExpectedNames'
    if ($indices.Count -eq 0) { Stop-EngineAction -Message '선택한 프로그램이 없습니다.' }
    $targets = New-Object System.Collections.Generic.List[object]
    $seen = @{}
    for ($k = 0; $k -lt $indices.Count; $k++) {
        $index = -1
        [void][int]::TryParse([string]$indices[$k], [ref]$index)
        $expected = ''
        if ($k -lt $names.Count) { $expected = ([string]$names[$k]).Trim() }
        if ($index -lt 0 -or $index -ge $apps.Count -or $apps[$index] -isnot [System.Management.Automation.PSCustomObject] -or
            -not (Test-UpdateSame (Get-EngineText $apps[$index] 'Name') $expected)) { Stop-EngineAction -Message $Refusal }
        if ($seen.ContainsKey($index)) { continue }
        $seen[$index] = $true
        $targets.Add(@{ Index = $index; App = $apps[$index]; Name = (Get-EngineText $apps[$index] 'Name') })
    }
    $compare = [System.Globalization.CultureInfo]::InvariantCulture.CompareInfo
    try { $compare = [System.Globalization.CultureInfo]::GetCultureInfo('ko-KR').CompareInfo } catch { }
    $options = [System.Globalization.CompareOptions]'IgnoreCase, IgnoreKanaType, IgnoreWidth'
    $sorted = @($targets.ToArray())
    for ($i = 1; $i -lt $sorted.Count; $i++) {
        $item = $sorted[$i]
        $j = $i - 1
        while ($j -ge 0) {
            $order = $compare.Compare($sorted[$j].Name, $item.Name, $options)
            if ($order -lt 0 -or ($order -eq 0 -and $sorted[$j].Index -lt $item.Index)) { break }
            $sorted[$j + 1] = $sorted[$j]
            $j--
        }
        $sorted[$j + 1] = $item
    }
    return , $sorted
}

function Test-UpdateInstallFolder {
    # '' when the folder may be an install folder; not the Portable Manager folder, a folder holding it, or
    # its runtime folder.
    param([string]$Path)
    $separator = [IO.Path]::DirectorySeparatorChar
    $root = $script:EngineProjectRoot.TrimEnd($separator) + $separator
    $folder = $Path.TrimEnd($separator) + $separator
    $runtime = [IO.Path]::Combine($script:EngineProjectRoot, 'runtime') + $separator
    if ($root.StartsWith($folder, [StringComparison]::OrdinalIgnoreCase) -or $folder.StartsWith($runtime, [StringComparison]::OrdinalIgnoreCase)) {
        return '이 폴더는 설치 폴더로 쓸 수 없습니다 (Portable Manager 폴더 또는 그 runtime 폴더): ' + $Path
    }
    return ''
}

function New-UpdatePostCheck {
    # The row's check state after the update, with exactly the record just written (PostCheck).
    param($App, [string]$Latest)
    $record = [ordered]@{}
    foreach ($key in $script:UpdateRecordKeys) { $record[$key] = [string](Get-EngineValue $App $key '') }
    $current = Get-EngineText $App 'CurrentVersion'
    return [ordered]@{ CheckStatus = (Get-EngineVersionStatus $current $Latest); CurrentVersion = $current; LatestVersion = $Latest; Note = ''; Record = $record }
}

function Invoke-UpdateApp {
    # One program of runUpdate; returns its Summary row. Only a cancel is thrown.
    param($Batch, $App)
    $name = Get-EngineText $App 'Name'
    if ((Get-EngineText $App 'Id').Length -eq 0) {
        Set-EngineValue $App 'Id' ([guid]::NewGuid().ToString('D'))
        # Saved at once: a direct- record or repair mark of this run names the Id, and so must config.json.
        Write-EngineConfig $Batch.Config
    }
    $row = [ordered]@{
        Name = [string](Get-EngineValue $App 'Name' ''); Id = (Get-EngineText $App 'Id'); Status = 'Failed'
        OldVer = (Get-EngineText $App 'CurrentVersion'); NewVer = ''; Error = ''; ErrorKind = ''
        CleanupPending = $false; CleanupReasonText = ''; VersionNote = ''; InstallNote = ''
    }
    $installSetting = Get-EngineText $App 'InstallPath'
    if ((Get-EngineText $App 'Purpose').Length -gt 0) { $row.Error = '프로그램 관리 목록의 프로그램만 설치 · 업데이트합니다.'; return $row }
    if (Test-EngineFlag (Get-EngineValue $App 'Inactive' $false)) { $row.Error = '비활성 프로그램은 설치 · 업데이트하지 않습니다.'; return $row }
    if ($installSetting.Length -eq 0) { $row.Error = '설치 경로가 비어 있습니다.'; return $row }
    $install = Resolve-EnginePath $installSetting
    $row.Error = Test-UpdateInstallFolder $install
    if ($row.Error.Length -gt 0) { return $row }

    Write-EngineProgress -Status '최신 버전 확인 중' -Detail $name -Files $Batch.Done -FilesTotal $Batch.Total
    try { $source = Resolve-EngineSource -App $App -NeedAsset }
    catch {
        if (Test-UpdateCancelled $_) { throw }
        $row.Error = $_.Exception.Message
        return $row
    }
    $latest = [string]$source.Version
    $current = $row.OldVer
    $notes = @($source.Notes)
    if ($source.Held) {
        $row.Status = 'Held'
        $row.Error = ($notes -join "`n")
        return $row
    }
    if ($latest.Length -eq 0) { $row.Error = '최신 버전을 읽지 못했습니다.'; return $row }
    if ($source.AssetError.Length -gt 0 -or $source.Assets.Count -eq 0) {
        $row.Error = $source.AssetError
        if ($row.Error.Length -eq 0) { $row.Error = '규칙에 맞는 받을 파일을 찾지 못했습니다.' }
        return $row
    }
    $isNew = $current.Length -eq 0 -or @(Get-UpdateEntries $install).Count -eq 0
    $repair = Find-UpdateRepair $Batch.Repairs $App
    $proceed = $isNew -or $null -ne $repair
    if (-not $proceed) {
        $order = Compare-EngineVersion $current $latest
        $same = ($null -ne $order -and $order -eq 0) -or ($null -eq $order -and (Test-UpdateSame $current.TrimStart('v', 'V') $latest.TrimStart('v', 'V')))
        if ($same) { $proceed = $Batch.Force }
        elseif ($null -eq $order) {
            $reason = '설치된 버전(' + $current + ')과 새 버전(' + $latest + ')의 형식이 달라 어느 쪽이 새 버전인지 알 수 없습니다.'
            $reply = Request-EngineInteraction -Kind 'VersionIncomparable' -Title '버전을 비교할 수 없음' -Message $reason `
                -Data ([ordered]@{ Name = $name; Current = $current; Release = $latest; Reason = $reason })
            Assert-EngineNotCancelled
            if (-not $reply.Accepted) {
                $row.Status = 'Held'
                $row.Error = $reason + ' 설치하지 않고 보류했습니다.'
                return $row
            }
            $proceed = $true
        }
        elseif ($order -lt 0) { $proceed = $true }
        elseif (Test-EngineFlag (Get-EngineValue $App 'AllowDowngrade' $false)) { $proceed = $true }
        else { $row.VersionNote = '온라인 버전(' + $latest + ')이 설치된 버전보다 낮아 설치하지 않았습니다.' }
    }
    if (-not $proceed) {
        $row.Status = 'Skipped'
        $row.NewVer = $current
        $row.PostCheck = New-UpdatePostCheck $App $latest
        return $row
    }

    $txn = [guid]::NewGuid().ToString('N')
    $work = Get-UpdateWorkFolder ('update-' + $txn)
    $kept = @{}
    foreach ($key in @('CurrentVersion', 'SourceVersion', 'RollbackPath', 'InstalledManifest', 'ArchiveDuplicateChoice', 'DeleteItems') + $script:UpdateRecordKeys) {
        $kept[$key] = $App.PSObject.Properties[$key]
        if ($null -ne $kept[$key]) { $kept[$key] = $kept[$key].Value }
        else { $kept[$key] = [DBNull]::Value }
    }
    $state = @{ Count = 0; Dropped = (New-Object System.Collections.Generic.List[string]); Choices = (New-Object System.Collections.Generic.List[object])
        Excluded = (New-Object System.Collections.Generic.List[string]); Held = ''; Password = '' }
    try {
        $state.Password = Get-UpdateArchivePassword $App
        $downloads = [IO.Path]::Combine($work, 'download')
        $tree = [IO.Path]::Combine($work, 'tree')
        [void][IO.Directory]::CreateDirectory($downloads)
        $fingerprint = New-Object System.Text.StringBuilder
        foreach ($asset in $source.Assets) {
            $fileName = Get-UpdateFileName $asset
            $file = Save-UpdateAsset -App $App -Asset $asset -Folder $downloads -Token $Batch.Token -Detail ($name + ' · ' + $fileName) -Files $Batch.Done -FilesTotal $Batch.Total
            [void]$fingerprint.Append($fileName + '|' + (Get-UpdateSha256 $file) + "`n")
            Assert-EngineNotCancelled
            Write-EngineProgress -Status '압축 푸는 중' -Detail ($name + ' · ' + $fileName) -Files $Batch.Done -FilesTotal $Batch.Total
            Expand-UpdateAsset -App $App -Settings $Batch.Settings -File $file -Name $fileName -Tree $tree -Work $work -State $state
            if ($state.Held.Length -gt 0) {
                $row.Status = 'Held'
                $row.Error = $state.Held
                return $row
            }
        }
        if (@(Get-UpdateEntries $tree).Count -eq 0) { Stop-EngineAction -Message '받은 파일에서 설치할 파일이 나오지 않았습니다.' }
        $root = Set-UpdateLayout $App $tree
        [void](Remove-UpdateListed $root ((Get-UpdateStrings $App 'DeleteItems') + $state.Excluded.ToArray()))
        Rename-UpdateFile $App $root
        if (@(Get-UpdateEntries $root).Count -eq 0) { Stop-EngineAction -Message '받은 파일에서 설치할 파일이 나오지 않았습니다.' }
        Assert-EngineNotCancelled

        $clean = Test-EngineFlag (Get-EngineValue $App 'CleanInstall' $false)
        $mode = Get-EngineText $Batch.Settings 'InstallApplyMode' 'Direct'
        if ($null -ne $repair -or ($clean -and -not (Test-UpdateSame $mode 'DirectClean'))) { $mode = 'Safe' }
        elseif (-not (Test-UpdateSame $mode 'Safe')) { $mode = 'Direct' }
        $processes = @((Get-EngineText $App 'ProcessName').Split([char[]]@(';', ',')) | ForEach-Object { $_.Trim() } | Where-Object { $_.Length -gt 0 })
        if ([IO.Directory]::Exists($install) -and ($mode -eq 'Safe' -or $clean -or $processes.Count -gt 0)) {
            Write-EngineProgress -Status '실행 중인 프로그램 닫는 중' -Detail $name -Files $Batch.Done -FilesTotal $Batch.Total
            if (-not (Stop-UpdateProcesses $install $processes ($mode -eq 'Safe' -or $clean))) {
                $Batch.TerminationUncertain = $true
                Stop-EngineAction -Message '설치 폴더에서 실행 중인 프로그램이 끝났는지 확인하지 못해 설치하지 않았습니다.'
            }
        }
        $job = @{
            Batch = $Batch; App = $App; Config = $Batch.Config; Settings = $Batch.Settings; Row = $row; Name = $name; Txn = $txn
            Install = $install; New = $root; Work = $work; Version = $latest; Source = $source; State = $state; Clean = $clean
            Fingerprint = (Get-UpdateTextHash $fingerprint.ToString()); Installed = ''
        }
        if ($mode -eq 'Safe') { Invoke-UpdateSafe $job } else { Invoke-UpdateDirect $job }
        if ($null -ne $repair) {
            try { Set-UpdateRepair $App $install $false; $Batch.Repairs = Read-UpdateRepairs } catch { Write-EngineLog ('repair mark stays: ' + $_.Exception.Message) }
        }
        $row.Status = 'Updated'
        if ($isNew) { $row.Status = 'New' }
        $row.NewVer = $job.Installed
        if ($notes.Count -gt 0) { $row.VersionNote = (@($row.VersionNote) + $notes | Where-Object { $_ }) -join "`n" }
        if ($state.Dropped.Count -gt 0) { $row.InstallNote = '설치 파일 내부 항목 제외: ' + ($state.Dropped.ToArray() -join ', ') }
        $row.PostCheck = New-UpdatePostCheck $App $latest
        $Batch.MainDb.Add(@{ Name = $name; Version = $job.Installed; Row = $row })
    }
    catch {
        foreach ($key in $kept.Keys) {
            if ($kept[$key] -is [DBNull]) { $App.PSObject.Properties.Remove($key) } else { Set-EngineValue $App $key $kept[$key] }
        }
        if (Test-UpdateCancelled $_) { throw }
        $row.Status = 'Failed'
        $row.Error = $_.Exception.Message
        if ($_.Exception.Data.Contains('ErrorCode')) { $row.ErrorKind = [string]$_.Exception.Data['ErrorCode'] }
        Write-EngineLog ('UPDATE ' + $name + ' failed: ' + $row.Error + ' ' + $_.ScriptStackTrace)
    }
    finally {
        try { Remove-UpdateItem $work } catch { Write-EngineLog ('work folder stays: ' + $work + ' ' + $_.Exception.Message) }
    }
    return $row
}

function Save-UpdateMainDb {
    # Settings.MainDbPath ({"programs":[{"name","version"}]}): each updated program's same-named entry
    # gets its new version. The file before the change is copied to BackupDir first (the last 20 kept).
    param($Config, $Updates)
    $settings = Get-EngineSettings $Config
    $setting = ([string](Get-EngineValue $settings 'MainDbPath' '')).Trim()
    if ($setting.Length -eq 0 -or $Updates.Count -eq 0) { return '' }
    $path = Resolve-EnginePath ([Environment]::ExpandEnvironmentVariables($setting))
    if (-not [IO.File]::Exists($path)) { return '메인 DB 파일이 없어 버전을 기록하지 못했습니다: ' + $path }
    $bytes = [IO.File]::ReadAllBytes($path)
    $bom = $bytes.Length -ge 3 -and $bytes[0] -eq 0xEF -and $bytes[1] -eq 0xBB -and $bytes[2] -eq 0xBF
    $start = 0
    if ($bom) { $start = 3 }
    $root = $script:EngineUtf8.GetString($bytes, $start, $bytes.Length - $start) | ConvertFrom-Json
    $changed = $false
    foreach ($program in (Get-EngineList $root 'programs')) {
        $entryName = ([string](Get-EngineValue $program 'name' '')).Trim()
        foreach ($update in $Updates) {
            if ($entryName.Length -gt 0 -and (Test-UpdateSame $entryName $update.Name) -and [string](Get-EngineValue $program 'version' '') -ne $update.Version) {
                Set-EngineValue $program 'version' $update.Version
                $changed = $true
            }
        }
    }
    if (-not $changed) { return '' }
    $backupDir = ([string](Get-EngineValue $settings 'BackupDir' '')).Trim()
    if ($backupDir.Length -eq 0) { $backupDir = 'Backups' }
    $backupDir = Resolve-EnginePath $backupDir
    [void][IO.Directory]::CreateDirectory($backupDir)
    $base = [IO.Path]::GetFileNameWithoutExtension($path)
    [IO.File]::Copy($path, [IO.Path]::Combine($backupDir, $base + '_' + [DateTime]::Now.ToString('yyyyMMdd_HHmmss_fff') + '.json'), $true)
    $copies = @([IO.Directory]::GetFiles($backupDir, $base + '_*.json') | Sort-Object -Descending)
    for ($i = 20; $i -lt $copies.Count; $i++) { Remove-UpdateItem $copies[$i] }
    $encoding = $script:EngineUtf8
    if ($bom) { $encoding = New-Object System.Text.UTF8Encoding($true) }
    $temp = $path + '.' + [guid]::NewGuid().ToString('N') + '.tmp'
    [IO.File]::WriteAllText($temp, (ConvertTo-EngineJson -Value $root), $encoding)
    [IO.File]::Replace($temp, $path, [NullString]::Value)
    return ''
}

function Invoke-UpdateBatch {
    param($Request)
    $watch = [System.Diagnostics.Stopwatch]::StartNew()
    $config = Read-EngineConfig
    $targets = Get-UpdateTargets $config $Request.Data '업데이트할 프로그램 목록이 바뀌었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.'
    $journals = Get-UpdateJournalPath ''
    if ([IO.Directory]::Exists($journals) -and @([IO.Directory]::GetFileSystemEntries($journals)).Count -gt 0) {
        Stop-EngineAction -Message '중단된 작업 기록이 남아 있어 업데이트를 시작하지 않았습니다. Portable Manager를 다시 시작하면 기록대로 먼저 복구합니다.'
    }
    $settings = Get-EngineSettings $config
    $batch = @{
        Config = $config; Settings = $settings; Token = (Get-EngineGitHubToken $settings); Repairs = (Read-UpdateRepairs)
        Force = (Test-EngineFlag (Get-EngineValue $Request.Data 'Force' $false)); MainDb = (New-Object System.Collections.Generic.List[object])
        RecoveryRequired = $false; TerminationUncertain = $false; Total = $targets.Count; Done = 0
    }
    $script:UpdateToolUncertain = $false
    $summary = New-Object System.Collections.Generic.List[object]
    $cancelled = $false
    foreach ($target in $targets) {
        if (Test-EngineCancelRequested) { $cancelled = $true; break }
        try { $row = Invoke-UpdateApp $batch $target.App }
        catch {
            if (-not (Test-UpdateCancelled $_)) { throw }
            $cancelled = $true
            break
        }
        $summary.Add($row)
        $batch.Done++
        Write-EngineLog ('UPDATE ' + $row.Name + ': ' + $row.Status + ' ' + $row.OldVer + ' -> ' + $row.NewVer + ' ' + $row.Error)
        if ($batch.RecoveryRequired) { break }
    }
    $dbProblem = ''
    try { $dbProblem = Save-UpdateMainDb $config $batch.MainDb } catch { $dbProblem = '메인 DB에 버전을 기록하지 못했습니다: ' + $_.Exception.Message }
    if ($dbProblem.Length -gt 0) {
        Write-EngineLog $dbProblem
        foreach ($update in $batch.MainDb) { $update.Row.VersionNote = (@($update.Row.VersionNote, $dbProblem) | Where-Object { $_ }) -join "`n" }
    }
    $failed = @($summary | Where-Object { $_.Status -eq 'Failed' }).Count
    Write-EngineProgress -Status '완료' -Percent 100 -Files $batch.Done -FilesTotal $batch.Total
    $message = '업데이트를 마쳤습니다.'
    if ($cancelled) { $message = '작업을 취소했습니다.' }
    New-EngineResponse -Message $message -Data ([ordered]@{
        Summary = @($summary.ToArray()); Cancelled = $cancelled; ErrorsOccurred = ($failed -gt 0)
        TransactionRecoveryRequired = [bool]$batch.RecoveryRequired
        ExternalToolTerminationUncertain = ([bool]$batch.TerminationUncertain -or [bool]$script:UpdateToolUncertain)
        FatalError = ''; ElapsedMilliseconds = [int]$watch.ElapsedMilliseconds
    })
}

$script:EngineActions['runUpdate'] = {
    param($Request)
    # The real-update lock holds for every caller (the scheduled run does not ask updateCapability).
    $capability = Get-EngineUpdateCapability
    if (-not $capability.AllowRealUpdates) { return New-EngineResponse -Success $false -Message $capability.LockReason }
    Invoke-EngineLocked { Invoke-UpdateBatch $Request }
}

# ---- startupRecovery: txn- and direct- records ----------------------------------------------------

$script:EngineRecoveryKinds['txn-'] = {
    param([string]$Path, $Recovery)
    # A Safe update that stopped: finished when config.json already holds its transaction (only the
    # rollback copy is left to remove), otherwise undone.
    $journal = Read-UpdateJson $Path
    $name = [string]$journal.Name
    $done = $false
    foreach ($app in (Get-EngineList $Recovery.Config 'Apps')) {
        if ($app -is [System.Management.Automation.PSCustomObject] -and (Test-UpdateSame (Get-EngineText $app 'LastTransactionId') ([string]$journal.Id))) { $done = $true }
    }
    if ($done) {
        Write-EngineProgress -Status '끝난 업데이트의 복구용 폴더 정리 중' -Detail $name
        Remove-UpdateItem ([string]$journal.RollbackPath)
        Remove-UpdateItem ([string]$journal.StagePath)
    }
    else {
        Write-EngineProgress -Status '중단된 업데이트를 이전 설치본으로 되돌리는 중' -Detail $name
        Undo-UpdateTransaction $journal
        Write-EngineLog ('rolled back the stopped update of ' + $name + ' (' + [string]$journal.InstallPath + ')')
    }
    Remove-UpdateItem $Path
}

$script:EngineRecoveryKinds['direct-'] = {
    param([string]$Path, $Recovery)
    # A direct overwrite that stopped cannot be undone: the program is reported, and a mark in
    # runtime\direct-repair.json sends its next update through Safe mode.
    $journal = Read-UpdateJson $Path
    $name = [string]$journal.Name
    Write-EngineProgress -Status '중단된 빠른 덮어쓰기 확인 중' -Detail $name
    Set-UpdateRepair ([pscustomobject]@{ Id = [string]$journal.AppId; Name = $name }) ([string]$journal.InstallPath) $true
    $Recovery.DirectRepairApps.Add($name)
    Remove-UpdateItem $Path
}

# ---- the installer list ----------------------------------------------------------------------------

function Test-UpdateDownloadFolder {
    # '' when the folder may hold downloaded installers: not the Portable Manager folder itself, not inside
    # its runtime, log or backup folder, not inside a managed program's install folder.
    param($Config, [string]$Folder)
    $separator = [IO.Path]::DirectorySeparatorChar
    $folderSlash = $Folder.TrimEnd($separator) + $separator
    if (Test-UpdateSame $folderSlash ($script:EngineProjectRoot.TrimEnd($separator) + $separator)) { return '다운로드 저장 폴더로 Portable Manager 폴더 자체는 쓸 수 없습니다.' }
    $backup = ([string](Get-EngineValue (Get-EngineValue $Config 'Settings') 'BackupDir' '')).Trim()
    if ($backup.Length -eq 0) { $backup = 'Backups' }
    $closed = @((Resolve-EnginePath 'runtime'), (Get-EngineLogDir $Config), (Resolve-EnginePath $backup))
    foreach ($app in (Get-EngineList $Config 'Apps')) {
        if ($app -is [System.Management.Automation.PSCustomObject] -and (Get-EngineText $app 'Purpose').Length -eq 0 -and (Get-EngineText $app 'InstallPath').Length -gt 0) {
            $closed += Resolve-EnginePath (Get-EngineText $app 'InstallPath')
        }
    }
    foreach ($path in $closed) {
        if ($folderSlash.StartsWith($path.TrimEnd($separator) + $separator, [StringComparison]::OrdinalIgnoreCase)) {
            return '이 폴더에는 설치 파일을 받을 수 없습니다 (Portable Manager의 runtime · 로그 · 백업 폴더 또는 관리 프로그램의 설치 폴더): ' + $Folder
        }
    }
    return ''
}

function Save-UpdateInstaller {
    # One row of the installer list: its installer file is downloaded into DownloadFolder under a name not
    # taken yet ("name (2).ext"), never run or unpacked, and recorded.
    param($Config, $Target, [string]$Token, [int]$Done, [int]$Total)
    $app = $Target.App
    $name = $Target.Name
    $result = [ordered]@{
        Index = [int]$Target.Index; Name = [string](Get-EngineValue $app 'Name' ''); Success = $false; File = ''; Path = ''; Size = [long]0
        Sha256 = ''; OnlineVersion = ''; VersionEvidence = ''; NoVersion = $false; Renamed = $false; Cancelled = $false; Error = ''
    }
    $work = ''
    try {
        if (-not (Test-UpdateSame (Get-EngineText $app 'Purpose') 'Installer')) { Stop-EngineAction -Message '설치판 다운로드 목록의 프로그램이 아닙니다.' }
        if (Test-EngineFlag (Get-EngineValue $app 'Inactive' $false)) { Stop-EngineAction -Message '비활성 프로그램은 받지 않습니다.' }
        $setting = Get-EngineText $app 'DownloadFolder'
        if ($setting.Length -eq 0) { $setting = 'Installers' }
        $folder = Resolve-EnginePath $setting
        $refusal = Test-UpdateDownloadFolder $Config $folder
        if ($refusal.Length -gt 0) { Stop-EngineAction -Message $refusal }
        Write-EngineProgress -Status '최신 버전 확인 중' -Detail $name -Percent 0 -Kind 'installerTransfer' -Files $Done -FilesTotal $Total
        $source = Resolve-EngineSource -App $app -NeedAsset
        $noVersion = Test-EngineFlag (Get-EngineValue $app 'InstallerNoVersion' $false)
        if (-not $noVersion -and ([string]$source.Version).Length -eq 0) { Stop-EngineAction -Message '최신 버전을 읽지 못했습니다.' }
        if ($source.AssetError.Length -gt 0) { Stop-EngineAction -Message $source.AssetError }
        if ($source.Assets.Count -eq 0) { Stop-EngineAction -Message '규칙에 맞는 받을 파일을 찾지 못했습니다.' }
        $asset = $source.Assets[0]
        $fileName = Get-UpdateFileName $asset
        $work = Get-UpdateWorkFolder ('installer-' + [guid]::NewGuid().ToString('N'))
        $file = Save-UpdateAsset -App $app -Asset $asset -Folder $work -Token $Token -Detail ($name + ' · ' + $fileName) -Kind 'installerTransfer' -Files $Done -FilesTotal $Total
        [void][IO.Directory]::CreateDirectory($folder)
        $stem = [IO.Path]::GetFileNameWithoutExtension($fileName)
        $extension = [IO.Path]::GetExtension($fileName)
        $final = [IO.Path]::Combine($folder, $fileName)
        for ($n = 2; [IO.File]::Exists($final) -or [IO.Directory]::Exists($final); $n++) { $final = [IO.Path]::Combine($folder, $stem + ' (' + $n + ')' + $extension) }
        [IO.File]::Move($file, $final)
        $result.File = [IO.Path]::GetFileName($final)
        $result.Path = $final
        $result.Size = [long](New-Object IO.FileInfo($final)).Length
        $result.Sha256 = Get-UpdateSha256 $final
        $result.NoVersion = $noVersion
        if (-not $noVersion) { $result.OnlineVersion = [string]$source.Version }
        $result.VersionEvidence = [string]$source.Evidence
        $result.Renamed = $result.File -ne $fileName
        $result.Success = $true
        if (-not $noVersion) { Set-EngineValue $app 'LastDownloadVersion' $result.OnlineVersion }
        $records = New-Object System.Collections.Generic.List[object]
        foreach ($record in (Get-EngineList $app 'InstallerDownloads')) { $records.Add($record) }
        $records.Add([ordered]@{
            File = $result.File; Path = $final; Sha256 = $result.Sha256; Size = $result.Size; Version = $result.OnlineVersion; Utc = [DateTime]::UtcNow.ToString('o')
        })
        Set-EngineValue $app 'InstallerDownloads' @($records.ToArray())
        Write-EngineConfig $Config
    }
    catch {
        $result.Success = $false
        if (Test-UpdateCancelled $_) {
            $result.Cancelled = $true
            $result.Error = '취소했습니다. 받던 파일은 지웠습니다.'
        }
        else { $result.Error = $_.Exception.Message }
    }
    finally {
        if ($work.Length -gt 0) { try { Remove-UpdateItem $work } catch { } }
    }
    return $result
}

$script:EngineActions['downloadInstallerStream'] = {
    param($Request)
    $capability = Get-EngineUpdateCapability
    if (-not $capability.AllowRealUpdates) { return New-EngineResponse -Success $false -Message $capability.LockReason }
    Invoke-EngineLocked {
        $config = Read-EngineConfig
        $targets = Get-UpdateTargets $config $Request.Data '설치 파일을 받을 프로그램 목록이 바뀌었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.'
        $token = Get-EngineGitHubToken (Get-EngineSettings $config)
        $results = New-Object System.Collections.Generic.List[object]
        $cancelled = $false
        foreach ($target in $targets) {
            if (Test-EngineCancelRequested) { $cancelled = $true; break }
            $result = Save-UpdateInstaller $config $target $token $results.Count $targets.Count
            $results.Add($result)
            Write-EngineLog ('INSTALLER ' + $result.Name + ': ' + $(if ($result.Success) { $result.Path } else { $result.Error }))
            Write-EngineProgress -Status '설치 파일 받기' -Detail $result.Name -Kind 'installerItem' -Item $result -Files $results.Count -FilesTotal $targets.Count
            if ($result.Cancelled) { $cancelled = $true; break }
        }
        $message = '설치 파일 받기를 마쳤습니다.'
        if ($cancelled) { $message = '설치 파일 받기를 취소했습니다.' }
        New-EngineResponse -Message $message -Data ([ordered]@{
            Results = @($results.ToArray()); NotRun = [int]($targets.Count - $results.Count); Cancelled = $cancelled
        })
    }
}

# No caller sends it; the same work without anyone reading the progress.
$script:EngineActions['downloadInstaller'] = $script:EngineActions['downloadInstallerStream']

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
# layoutTree (the folder picker of PromoteFolder), extractionTrial ("EXE 추출 시험"), recognizeInstall and
# applyExternalInstall (an install this manager did not make). Downloading, unpacking and the layout are the
# Update region's (Save-UpdateDownload, Save-UpdateAsset, Expand-UpdateAsset, Set-UpdateLayout): no installer
# is ever run. Only applyExternalInstall writes config.json; layoutTree keeps its lists in
# runtime\work\layout-cache, the rest is temporary.

$script:UnpackFolderLimit = 4000
$script:UnpackSampleCount = 20
$script:UnpackScanLimit = 20000

function Get-UnpackToolHint {
    # Why an EXE looks like a helper beside the program (uninstaller, updater, …); '' for the program itself.
    param([string]$Name)
    $stem = [IO.Path]::GetFileNameWithoutExtension($Name)
    if ($stem -match '(?i)^unins\d*$|uninst') { return '제거 프로그램' }
    if ($stem -match '(?i)update') { return '업데이트 도구' }
    if ($stem -match '(?i)crash|report|helper|elevat|setup|install') { return '도우미 프로그램' }
    return ''
}

function Test-UnpackNamedLike {
    # True when the file name holds the program name (letters and digits only, case-insensitive).
    param([string]$Name, [string]$Product)
    $word = ($Product -replace '[^\p{L}\p{Nd}]', '').ToLowerInvariant()
    $stem = ([IO.Path]::GetFileNameWithoutExtension($Name) -replace '[^\p{L}\p{Nd}]', '').ToLowerInvariant()
    return $word.Length -gt 0 -and $stem.Contains($word)
}

function Get-UnpackNames {
    # The names of the files or folders right below a folder, in name order.
    param([string]$Path, [switch]$Folders)
    if ($Folders) { $items = [IO.Directory]::GetDirectories($Path) } else { $items = [IO.Directory]::GetFiles($Path) }
    $names = [string[]]@($items | ForEach-Object { [IO.Path]::GetFileName($_) })
    [Array]::Sort($names, [StringComparer]::OrdinalIgnoreCase)
    return , $names
}

function Find-UnpackMainExe {
    # The program's EXE below $Root as a relative path: the shallowest one named like the program that is no
    # helper, else the only EXE that is no helper; '' when none stands out.
    param([string]$Root, [string]$Product)
    $exes = @([IO.Directory]::GetFiles($Root, '*', [IO.SearchOption]::AllDirectories) |
        Where-Object { $_.EndsWith('.exe', [StringComparison]::OrdinalIgnoreCase) -and (Get-UnpackToolHint $_).Length -eq 0 } |
        ForEach-Object { Get-UpdateRelative $Root $_ } | Sort-Object { $_.Split('\').Count }, { $_ })
    foreach ($exe in $exes) { if (Test-UnpackNamedLike $exe $Product) { return $exe } }
    if ($exes.Count -eq 1) { return $exes[0] }
    return ''
}

function Test-UnpackManagerRecord {
    # The app has a record of an install by this manager (AppStates.HasManagerRecord).
    param($App)
    if ((Get-EngineText $App 'LastTransactionId').Length -gt 0) { return $true }
    $manifest = Get-EngineValue $App 'InstalledManifest' $null
    if ($null -eq $manifest -or $manifest -is [string]) { return $false }
    if ($manifest -is [System.Management.Automation.PSCustomObject]) {
        # An object without Files is a record; with Files, one entry is needed.
        if ($null -eq $manifest.PSObject.Properties['Files']) { return $true }
        $manifest = $manifest.Files
        if ($null -eq $manifest -or $manifest -is [string]) { return $false }
    }
    return @(@($manifest) | Where-Object { $null -ne $_ }).Count -gt 0
}

# ---- layoutTree ----------------------------------------------------------------------------------

function New-UnpackTree {
    # The folders below $Root as PromoteFolderTree.From reads them, parents before children. Conflicts: the
    # names in a folder that are already at the top (Set-UpdateLayout refuses to promote those); ConflictsIfUp:
    # the same once the single top folder is dropped.
    param([string]$Root, [bool]$For, [bool]$Applied, [bool]$Skipped)
    $topFiles = Get-UnpackNames $Root
    $topFolders = Get-UnpackNames $Root -Folders
    $top = @($topFiles) + @($topFolders)
    $single = ''
    $inSingle = @()
    if ($topFiles.Count -eq 0 -and $topFolders.Count -eq 1) {
        $single = $topFolders[0]
        $path = [IO.Path]::Combine($Root, $single)
        $inSingle = @(Get-UnpackNames $path) + @(Get-UnpackNames $path -Folders)
    }
    $folders = New-Object System.Collections.Generic.List[object]
    $truncated = $false
    $stack = New-Object System.Collections.Generic.Stack[string]
    for ($i = $topFolders.Count - 1; $i -ge 0; $i--) { $stack.Push($topFolders[$i]) }
    while ($stack.Count -gt 0) {
        if ($folders.Count -ge $script:UnpackFolderLimit) { $truncated = $true; break }
        $relative = $stack.Pop()
        $full = Join-UpdatePath $Root $relative
        $files = Get-UnpackNames $full
        $subs = Get-UnpackNames $full -Folders
        $names = @($files) + @($subs)
        $ifUp = @()
        if ($single.Length -gt 0 -and $relative.StartsWith($single + '\', [StringComparison]::OrdinalIgnoreCase)) {
            $ifUp = @($names | Where-Object { $inSingle -contains $_ })
        }
        $folders.Add([ordered]@{
            Path = $relative; Files = [int]$files.Count; Folders = [int]$subs.Count
            Sample = @($files | Select-Object -First $script:UnpackSampleCount)
            Conflicts = @($names | Where-Object { $top -contains $_ }); ConflictsIfUp = $ifUp
        })
        for ($i = $subs.Count - 1; $i -ge 0; $i--) { $stack.Push($relative + '\' + $subs[$i]) }
    }
    return [ordered]@{
        MoveDirUp = $Applied; MoveDirUpSkipped = $Skipped; ForMoveDirUp = $For; Alternate = [ordered]@{}
        RootFiles = @($topFiles | Select-Object -First $script:UnpackSampleCount); RootFileCount = [int]$topFiles.Count
        FileCount = [int]([IO.Directory]::GetFiles($Root, '*', [IO.SearchOption]::AllDirectories).Count)
        Folders = @($folders.ToArray()); Truncated = $truncated
    }
}

function Get-UnpackLayout {
    # The tree for one MoveDirUp setting: the move-up takes a single top folder's contents, as Set-UpdateLayout does.
    param([string]$Tree, [bool]$MoveUp)
    $entries = @(Get-UpdateEntries $Tree)
    $single = $entries.Count -eq 1 -and [IO.Directory]::Exists($entries[0])
    $root = $Tree
    if ($MoveUp -and $single) { $root = $entries[0] }
    return New-UnpackTree $root $MoveUp ($MoveUp -and $single) ($MoveUp -and -not $single)
}

$script:EngineActions['layoutTree'] = {
    param($Request)
    $app = Get-EngineValue $Request.Data 'App' $null
    if ($null -eq $app) { Stop-EngineAction -Message '프로그램 설정이 없습니다.' }
    $config = Read-EngineConfig
    $settings = Get-EngineSettings $config
    $name = Get-EngineText $app 'Name'
    $kind = Get-EngineText $app 'SourceType' 'GitHub'
    # A PortableApps package is always looked at with the move-up.
    $portable = Test-UpdateSame $kind 'PortableApps'
    $moveUp = $portable -or (Test-EngineFlag (Get-EngineValue $app 'MoveDirUp' $false))
    Write-EngineProgress -Status '폴더 선택: 최신 버전 확인 중' -Detail $name
    $source = Resolve-EngineSource -App $app -NeedAsset
    if ($source.AssetError.Length -gt 0) { Stop-EngineAction -Message $source.AssetError }
    if ($source.Assets.Count -eq 0) { Stop-EngineAction -Message '규칙에 맞는 받을 파일을 찾지 못했습니다.' }
    # The list is kept per distribution file and the settings that decide how it unpacks.
    $identity = New-Object System.Text.StringBuilder
    foreach ($asset in $source.Assets) { [void]$identity.Append($asset.Name + '|' + $asset.Url + '|' + $asset.Size + '|' + $asset.Sha256 + "`n") }
    foreach ($key in @('InstallMode', 'UseInnounp', 'UseLessmsi', 'ForceExtract', 'InstallerExtract', 'PortablePrepare', 'ChocolateyPayloadPath', 'ArchiveDuplicateChoice')) {
        [void]$identity.Append($key + '=' + [string](Get-EngineValue $app $key '') + "`n")
    }
    $cache = [IO.Path]::Combine([IO.Path]::Combine([IO.Path]::Combine($script:EngineProjectRoot, 'runtime'), 'work'), 'layout-cache')
    $cacheFile = [IO.Path]::Combine($cache, (Get-UpdateTextHash $identity.ToString()) + '.json')
    $kept = $null
    $bytes = [long]0
    if (-not (Test-EngineFlag (Get-EngineValue $Request.Data 'Refresh' $false)) -and [IO.File]::Exists($cacheFile)) {
        try { $kept = Read-UpdateJson $cacheFile } catch { $kept = $null }
    }
    if ($null -eq $kept) {
        $work = Get-UpdateWorkFolder ('layout-' + [guid]::NewGuid().ToString('N'))
        try {
            $state = @{ Count = 0; Dropped = (New-Object System.Collections.Generic.List[string]); Choices = (New-Object System.Collections.Generic.List[object])
                Excluded = (New-Object System.Collections.Generic.List[string]); Held = ''; Password = (Get-UpdateArchivePassword $app) }
            $tree = [IO.Path]::Combine($work, 'tree')
            $downloads = [IO.Path]::Combine($work, 'download')
            [void][IO.Directory]::CreateDirectory($downloads)
            $token = Get-EngineGitHubToken $settings
            foreach ($asset in $source.Assets) {
                $fileName = Get-UpdateFileName $asset
                $file = Save-UpdateAsset -App $app -Asset $asset -Folder $downloads -Token $token -Detail ($name + '  |  ' + $fileName) -Kind 'layoutTransfer'
                $bytes += (New-Object IO.FileInfo($file)).Length
                Assert-EngineNotCancelled
                Write-EngineProgress -Status '폴더 선택: 작업 폴더에 푸는 중' -Detail $fileName
                Expand-UpdateAsset -App $app -Settings $settings -File $file -Name $fileName -Tree $tree -Work $work -State $state
                if ($state.Held.Length -gt 0) { Stop-EngineAction -Message $state.Held }
            }
            if (@(Get-UpdateEntries $tree).Count -eq 0) { Stop-EngineAction -Message '받은 파일에서 설치할 파일이 나오지 않았습니다.' }
            Write-EngineProgress -Status '폴더 선택: 폴더 목록 만드는 중' -Detail $name
            $note = '설치 프로그램은 실행하지 않음'
            if ($state.Dropped.Count -gt 0) { $note += ' · 설치 파일 내부 항목 제외: ' + ($state.Dropped.ToArray() -join ', ') }
            $kept = [ordered]@{
                Version = [string]$source.Version; SourceType = $kind; Assets = @($source.Assets | ForEach-Object { Get-UpdateFileName $_ })
                Method = 'Extract'; MethodNote = $note; CheckedUtc = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ssZ')
                Off = (Get-UnpackLayout $tree $false); On = (Get-UnpackLayout $tree $true)
            }
            [void][IO.Directory]::CreateDirectory($cache)
            Write-UpdateJson $cacheFile $kept
            $kept = Read-UpdateJson $cacheFile
        }
        finally { Remove-UpdateItem $work }
        $fromCache = $false
    }
    else { $fromCache = $true }
    $pick = $kept.Off
    $other = $kept.On
    if ($moveUp) { $pick = $kept.On; $other = $kept.Off }
    foreach ($one in @($pick, $other)) {
        foreach ($key in @('Version', 'SourceType', 'Assets', 'Method', 'MethodNote', 'CheckedUtc')) { Set-EngineValue $one $key $kept.$key }
        Set-EngineValue $one 'FromCache' $fromCache
        Set-EngineValue $one 'DownloadedBytes' $bytes
    }
    if (-not $portable) { Set-EngineValue $pick 'Alternate' $other }
    New-EngineResponse -Message '폴더 목록을 준비했습니다.' -Data ([ordered]@{ Tree = $pick })
}

# ---- extractionTrial -----------------------------------------------------------------------------

$script:EngineActions['extractionTrial'] = {
    param($Request)
    $data = $Request.Data
    $watch = [System.Diagnostics.Stopwatch]::StartNew()
    $url = Get-EngineText $data 'Url'
    if ($url.Length -eq 0) { Stop-EngineAction -Message '시험할 파일의 주소가 없습니다.' }
    $name = Get-UpdateFileName @{ Name = (Get-EngineText $data 'FileName'); Url = $url }
    $product = Get-EngineText $data 'ProductName'
    $settings = Get-EngineSettings (Read-EngineConfig)
    $trial = [ordered]@{
        Outcome = 'NotExtractable'; Label = '풀 수 없음'; Detail = ''; File = $name; MainExe = ''; ExpectedFile = ''
        UseInnounp = $false; UseLessmsi = $false; MoveDirUp = $false; Ms = 0; Notes = @()
    }
    $notes = New-Object System.Collections.Generic.List[string]
    $work = Get-UpdateWorkFolder ('trial-' + [guid]::NewGuid().ToString('N'))
    try {
        $file = [IO.Path]::Combine($work, $name)
        [void](Save-UpdateDownload -Url $url -Path $file -Status '설치 파일 받는 중' -Detail $name)
        Assert-EngineNotCancelled
        # The extractors as the editor can save them, in this order; the first that gives files wins.
        $attempts = New-Object System.Collections.Generic.List[object]
        $paf = $name.EndsWith('.paf.exe', [StringComparison]::OrdinalIgnoreCase)
        $extension = [IO.Path]::GetExtension($name).ToLowerInvariant()
        if ($extension -eq '.msi') { $attempts.Add(@{ Flag = 'UseLessmsi'; Key = 'LessmsiPath'; Default = 'Unpack\lessmsi\lessmsi.exe'; Tool = 'lessmsi' }) }
        elseif ($extension -eq '.exe' -and -not $paf) { $attempts.Add(@{ Flag = 'UseInnounp'; Key = 'InnounpPath'; Default = ''; Tool = 'innounp' }) }
        $attempts.Add(@{ Flag = ''; Key = '7ZipPath'; Default = ''; Tool = '7-Zip' })
        $state = @{ Count = 0; Dropped = (New-Object System.Collections.Generic.List[string]); Choices = (New-Object System.Collections.Generic.List[object])
            Excluded = (New-Object System.Collections.Generic.List[string]); Held = ''; Password = '' }
        $tree = ''
        $used = $null
        $tried = New-Object System.Collections.Generic.List[string]
        foreach ($attempt in $attempts) {
            if ((Find-UpdateTool $settings $attempt.Key $attempt.Default).Length -eq 0) {
                $notes.Add($attempt.Tool + ' 도구가 없어 시도하지 않았습니다.')
                continue
            }
            Write-EngineProgress -Status ($attempt.Tool + '(으)로 풀어 보는 중') -Detail $name
            $tried.Add($attempt.Tool)
            $app = [pscustomobject]@{
                Name = $product; InstallMode = 'Archive'; InstallerExtract = $true; UseInnounp = ($attempt.Flag -eq 'UseInnounp')
                UseLessmsi = ($attempt.Flag -eq 'UseLessmsi'); ArchiveDuplicateChoice = (Get-EngineText $data 'ArchiveDuplicateChoice')
            }
            $candidate = [IO.Path]::Combine($work, 'tree-' + $attempt.Tool)
            try { Expand-UpdateAsset -App $app -Settings $settings -File $file -Name $name -Tree $candidate -Work $work -State $state }
            catch {
                if (Test-UpdateCancelled $_) { throw }
                Write-EngineLog ('TRIAL ' + $name + ' ' + $attempt.Tool + ': ' + $_.Exception.Message)
                $notes.Add($attempt.Tool + '(으)로 풀지 못했습니다.')
                continue
            }
            if ($state.Held.Length -gt 0) { break }
            if (@(Get-UpdateEntries $candidate).Count -gt 0) { $tree = $candidate; $used = $attempt; break }
        }
        if ($state.Held.Length -gt 0) {
            $trial.Outcome = 'Failed'; $trial.Label = '같은 경로의 파일 선택 필요'; $trial.Detail = $state.Held
        }
        elseif ($null -eq $used) {
            $trial.Detail = '설치 프로그램을 실행하지 않고는 이 파일을 풀 수 없습니다 (' + ($tried.ToArray() -join ' · ') + '(으)로 열리지 않음).'
            if ($tried.Count -eq 0) { $trial.Detail = '이 파일을 풀어 볼 도구(7-Zip · innounp · lessmsi)가 설정에 없습니다.' }
        }
        else {
            $trial.UseInnounp = $used.Flag -eq 'UseInnounp'
            $trial.UseLessmsi = $used.Flag -eq 'UseLessmsi'
            if ($state.Dropped.Count -gt 0) { $notes.Add('설치 파일 내부 항목 제외: ' + ($state.Dropped.ToArray() -join ', ')) }
            $promote = Get-EngineText $data 'PromoteFolder'
            $moveUp = Test-EngineFlag (Get-EngineValue $data 'MoveDirUp' $false)
            $entries = @(Get-UpdateEntries $tree)
            # Everything in one top folder: the result needs the one-level move-up.
            if ($promote.Length -eq 0 -and $entries.Count -eq 1 -and [IO.Directory]::Exists($entries[0])) { $moveUp = $true }
            try {
                $root = Set-UpdateLayout ([pscustomobject]@{ MoveDirUp = $moveUp; PromoteFolder = $promote }) $tree
                [void](Remove-UpdateListed $root ((Get-UpdateStrings $data 'DeleteItems') + $state.Excluded.ToArray()))
                $trial.MoveDirUp = $moveUp -and $root -ne $tree
                $count = [IO.Directory]::GetFiles($root, '*', [IO.SearchOption]::AllDirectories).Count
                $main = ''
                if ($count -gt 0) { $main = Find-UnpackMainExe $root $product }
                if ($count -eq 0) {
                    $trial.Outcome = 'Failed'; $trial.Label = '풀린 파일 없음'; $trial.Detail = $used.Tool + '(으)로 풀었지만 남는 파일이 없습니다.'
                }
                elseif ($main.Length -gt 0) {
                    $trial.Outcome = 'MainExe'; $trial.Label = '실행 파일 찾음'; $trial.MainExe = $main; $trial.ExpectedFile = $main
                    $trial.Detail = $used.Tool + "(으)로 풀어 실행 파일 '" + $main + "'을(를) 찾았습니다 (파일 " + $count + '개).'
                }
                else {
                    $trial.Outcome = 'Extracted'; $trial.Label = '풀림'
                    $trial.Detail = $used.Tool + '(으)로 풀었습니다 (파일 ' + $count + '개). 프로그램 실행 파일은 직접 확인하세요.'
                }
            }
            catch {
                if (Test-UpdateCancelled $_) { throw }
                $trial.Outcome = 'Failed'; $trial.Label = '배치 규칙 실패'; $trial.Detail = $_.Exception.Message
            }
        }
    }
    finally { Remove-UpdateItem $work }
    $trial.Notes = @($notes.ToArray())
    $trial.Ms = [int]$watch.ElapsedMilliseconds
    Write-EngineLog ('TRIAL ' + $name + ': ' + $trial.Outcome + ' ' + $trial.MainExe)
    New-EngineResponse -Message $trial.Label -Data ([ordered]@{ ExtractTrial = $trial })
}

# ---- recognizeInstall and applyExternalInstall ---------------------------------------------------

function Read-UnpackExe {
    # One EXE's version resource (never run): the fields RecognizeScan reads.
    param([string]$Root, [string]$Path, [string]$Product)
    $relative = Get-UpdateRelative $Root $Path
    $hint = Get-UnpackToolHint $Path
    $kind = 'Program'
    if ($hint.Length -gt 0) { $kind = 'Tool' }
    elseif (Test-UnpackNamedLike $Path $Product) { $hint = '프로그램 이름과 같은 파일' }
    $item = [ordered]@{
        RelativePath = $relative; FileDescription = ''; ProductName = ''; FileVersion = ''; ProductVersion = ''; Version = ''; Field = ''
        Readable = $false; Error = ''; Kind = $kind; Hint = $hint; Length = [long]0
    }
    try {
        $item.Length = [long](New-Object IO.FileInfo($Path)).Length
        $info = [System.Diagnostics.FileVersionInfo]::GetVersionInfo($Path)
        $item.FileDescription = ([string]$info.FileDescription).Trim()
        $item.ProductName = ([string]$info.ProductName).Trim()
        $item.FileVersion = ([string]$info.FileVersion).Trim()
        $item.ProductVersion = ([string]$info.ProductVersion).Trim()
        $item.Readable = $true
    }
    catch { $item.Error = $_.Exception.Message }
    # The version as Get-UpdateExeVersion reads it: FileVersion first, then ProductVersion.
    foreach ($field in @('FileVersion', 'ProductVersion')) {
        $text = $item[$field] -replace '\s*,\s*', '.'
        if ($item.Version.Length -eq 0 -and $text -match '^\d') { $item.Version = $text; $item.Field = $field }
    }
    return $item
}

$script:EngineActions['recognizeInstall'] = {
    param($Request)
    $app = Get-EngineValue $Request.Data 'App' $null
    $setting = Get-EngineText $app 'InstallPath'
    if ($setting.Length -eq 0) { Stop-EngineAction -Message '설치 경로가 비어 있습니다.' }
    Write-EngineProgress -Status '기존 폴더 읽는 중 (실행 파일의 버전 정보만 읽음 · 실행 · 변경 · 다운로드 없음)'
    $root = Resolve-EnginePath ([Environment]::ExpandEnvironmentVariables($setting))
    $product = Get-EngineText $app 'Name'
    $candidates = New-Object System.Collections.Generic.List[object]
    $unreadable = New-Object System.Collections.Generic.List[string]
    $scan = [ordered]@{
        Root = $root; FolderState = ''; FileCount = 0; Truncated = $false; Unreadable = @(); Candidates = @()
        CurrentVersion = (Get-EngineText $app 'CurrentVersion'); ManagerRecord = (Test-UnpackManagerRecord $app)
    }
    if (-not [IO.Directory]::Exists($root)) { $scan.FolderState = 'Missing' }
    else {
        $queue = New-Object System.Collections.Generic.Queue[string]
        $queue.Enqueue($root)
        $count = 0
        while ($queue.Count -gt 0 -and -not $scan.Truncated) {
            $folder = $queue.Dequeue()
            try {
                $files = [IO.Directory]::GetFiles($folder)
                $subs = [IO.Directory]::GetDirectories($folder)
            }
            catch {
                if ($folder -eq $root) { $scan.FolderState = 'Unreadable' } else { $unreadable.Add((Get-UpdateRelative $root $folder)) }
                continue
            }
            [Array]::Sort($files, [StringComparer]::OrdinalIgnoreCase)
            [Array]::Sort($subs, [StringComparer]::OrdinalIgnoreCase)
            foreach ($file in $files) {
                if (++$count -gt $script:UnpackScanLimit) { $scan.Truncated = $true; $count--; break }
                if (($count % 500) -eq 0) { Assert-EngineNotCancelled }
                if ($file.EndsWith('.exe', [StringComparison]::OrdinalIgnoreCase)) { $candidates.Add((Read-UnpackExe $root $file $product)) }
            }
            foreach ($sub in $subs) { $queue.Enqueue($sub) }
        }
        $scan.FileCount = [int]$count
        if ($scan.FolderState.Length -eq 0 -and $count -eq 0) { $scan.FolderState = 'Empty' }
    }
    $scan.Unreadable = @($unreadable.ToArray())
    $scan.Candidates = @($candidates.ToArray())
    New-EngineResponse -Message ('실행 파일 ' + $candidates.Count + '개를 찾았습니다.') -Data $scan
}

$script:EngineActions['applyExternalInstall'] = {
    param($Request)
    Invoke-EngineLocked {
        $data = $Request.Data
        $config = Read-EngineConfig
        $apps = Get-EngineList $config 'Apps'
        $index = -1
        [void][int]::TryParse([string](Get-EngineValue $data 'Index' ''), [ref]$index)
        $expectedId = Get-EngineText $data 'ExpectedId'
        if ($index -lt 0 -or $index -ge $apps.Count -or $apps[$index] -isnot [System.Management.Automation.PSCustomObject] -or
            -not (Test-UpdateSame (Get-EngineText $apps[$index] 'Name') (Get-EngineText $data 'ExpectedName')) -or
            ($expectedId.Length -gt 0 -and -not (Test-UpdateSame (Get-EngineText $apps[$index] 'Id') $expectedId))) {
            Stop-EngineAction -Message '기록할 프로그램이 바뀌었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.'
        }
        $app = $apps[$index]
        if (Test-UnpackManagerRecord $app) {
            Stop-EngineAction -Message '이 프로그램은 이 관리자가 설치한 기록이 있어 기존 폴더 인식으로 바꾸지 않습니다(설치 기록과 파일은 그대로).'
        }
        $version = Get-EngineText $data 'Version'
        if ($version.Length -eq 0 -or $version.Length -gt 64) { Stop-EngineAction -Message '버전은 1~64자로 입력하세요.' }
        $source = Get-EngineText $data 'Source'
        if (@('Exe', 'Manual') -cnotcontains $source) { Stop-EngineAction -Message ('알 수 없는 버전 근거입니다: ' + $source) }
        $field = ''
        if ($source -eq 'Exe') { $field = Get-EngineText $data 'Field' }
        $record = [ordered]@{
            Source = $source; ExePath = (Get-EngineText $data 'ExePath'); Field = $field; Version = $version
            Utc = [DateTime]::UtcNow.ToString('yyyy-MM-ddTHH:mm:ssZ')
        }
        Set-EngineValue $app 'ExternalInstall' $record
        Set-EngineValue $app 'CurrentVersion' $version
        Write-EngineConfig $config
        New-EngineResponse -Message '기존 프로그램 인식을 기록했습니다.' -Data ([ordered]@{ ExternalInstall = $record })
    }
}

# endregion

# region Search
# Finding a program in the outside sources and turning a hit into a draft entry; all read-only, nothing
# is saved. searchPrograms asks the seven sources at once (one runspace each) and reports each source as
# it ends (Kind "searchProvider"); searchProvider asks one. A source that refuses automatic lookup
# (HTTP 403/406) is reported as such and never worked around. prepareCandidate reads the chosen hit's
# source again and builds the draft; getGitHubReleaseAssets, sourceForgeAutoConfig, chocolateyAnalyze
# and aggregatorAutoConfig fill the editor from one source. WinGet is read from the microsoft/winget-pkgs
# repository and Scoop from its bucket repositories, as the checks read them.

$script:SearchProviderNames = @('GitHub', 'WinGet', 'Scoop', 'PortableApps', 'SourceForge', 'FileHorse', 'Chocolatey')
$script:SearchScoopBuckets = [ordered]@{ main = 'ScoopInstaller/Main'; extras = 'ScoopInstaller/Extras'; versions = 'ScoopInstaller/Versions' }
$script:SearchVersionPattern = '(?<version>\d+(?:\.\d+)+)'

function Test-SearchRefusal {
    param([string]$Message)
    return [regex]::IsMatch([string]$Message, 'HTTP 40[36]\b')
}

function Get-SearchErrorText {
    param($ErrorRecord)
    $exception = $ErrorRecord.Exception
    while ($exception -is [System.Management.Automation.MethodInvocationException] -and $null -ne $exception.InnerException) {
        $exception = $exception.InnerException
    }
    return [string]$exception.Message
}

function ConvertTo-SearchKey {
    param([string]$Text)
    return ([string]$Text).ToLowerInvariant() -replace '[^\p{L}\p{Nd}]', ''
}

function Get-SearchMatch {
    # How well a hit's name matches the query: 0 정확, 1 높음, 2 보통, 3 관련 (found only in its description);
    # $null when the query's words are not in it at all.
    param([string]$Query, [string]$Name, [string]$Id = '', [string]$Text = '')
    $key = ConvertTo-SearchKey $Query
    if ($key.Length -eq 0) { return $null }
    $nameKey = ConvertTo-SearchKey $Name
    $tailKey = ConvertTo-SearchKey (([string]$Id).Split('/')[-1])
    $words = @(([string]$Query).ToLowerInvariant().Split(' ', [System.StringSplitOptions]::RemoveEmptyEntries))
    $inName = ([string]$Name + ' ' + [string]$Id).ToLowerInvariant()
    $inAll = $inName + ' ' + ([string]$Text).ToLowerInvariant()
    if ($key -eq $nameKey -or $key -eq $tailKey) { return @{ Score = 0; Label = '정확' } }
    if (($nameKey.Length -gt 0 -and $nameKey.StartsWith($key)) -or ($tailKey.Length -gt 0 -and $tailKey.StartsWith($key))) { return @{ Score = 1; Label = '높음' } }
    if (@($words | Where-Object { -not $inName.Contains($_) }).Count -eq 0 -or $nameKey.Contains($key)) { return @{ Score = 2; Label = '보통' } }
    if (@($words | Where-Object { -not $inAll.Contains($_) }).Count -eq 0) { return @{ Score = 3; Label = '관련' } }
    return $null
}

function New-SearchRow {
    # One search row (engine-sources.md §3.3); $Extra holds what prepareCandidate needs again.
    param([string]$Provider, [string]$Query, [string]$Name, [string]$Id, [string]$Version = '', [string]$SourceUrl = '',
        [string]$Text = '', [int]$Penalty = 0, [int]$Confidence = 1, $Extra = $null, [string]$MatchName = $Name)
    $match = Get-SearchMatch -Query $Query -Name $MatchName -Id $Id -Text $Text
    if ($null -eq $match) { return $null }
    $row = [ordered]@{
        Provider = $Provider; Name = $Name; Id = $Id; Version = $Version; MatchLabel = $match.Label; SourceUrl = $SourceUrl
        VariantLabel = ''; VariantChild = $false; Score = [int]($match.Score * 10 + $Penalty); MatchScore = [int]$match.Score
        SourceConfidence = $Confidence; ProviderRank = 0
    }
    if ($null -ne $Extra) { foreach ($key in @($Extra.Keys)) { $row[$key] = $Extra[$key] } }
    return $row
}

function Get-SearchFileKind {
    # What a download file is, from its name: Kind/KindLabel, Architecture, and why it is not usable (Blockers).
    param([string]$Name)
    $lower = ([string]$Name).ToLowerInvariant()
    $kind = 'Other'; $label = '기타 파일'; $blockers = @()
    if ($lower -match '\.(sha\d*|md5|sig|asc|sum|txt)$' -or $lower -match 'checksum') { $kind = 'Checksum'; $label = '체크섬·서명'; $blockers += '체크섬·서명 파일' }
    elseif ($lower -match '(^|[-_.])(src|source)([-_.]|$)') { $kind = 'Source'; $label = '소스 코드'; $blockers += '소스 코드' }
    elseif ($lower -match '\.(tar\.gz|tgz|tar\.xz|tar\.bz2|deb|rpm|dmg|pkg|appimage)$' -or $lower -match '(linux|macos|osx|darwin|[-_.]mac[-_.])') { $kind = 'OtherOs'; $label = '다른 운영체제용'; $blockers += '다른 운영체제용 파일' }
    elseif ($lower.EndsWith('.paf.exe')) { $kind = 'Paf'; $label = 'PortableApps 설치 파일' }
    elseif ($lower.EndsWith('.msi')) { $kind = 'Msi'; $label = 'MSI 설치 파일' }
    elseif ($lower.EndsWith('.exe')) {
        if ($lower -match '(setup|install)') { $kind = 'Installer'; $label = '설치 프로그램' }
        elseif ($lower -match 'portable') { $kind = 'Portable'; $label = '휴대용 실행 파일' }
        else { $kind = 'Exe'; $label = '실행 파일' }
    }
    elseif ($lower -match '\.(zip|7z|rar)$') {
        if ($lower -match '(setup|install)') { $kind = 'Archive'; $label = '압축 파일(설치 프로그램 포함)' }
        elseif ($lower -match 'portable') { $kind = 'Portable'; $label = '휴대용 압축 파일' }
        else { $kind = 'Archive'; $label = '압축 파일' }
    }
    else { $blockers += '프로그램 파일이 아님' }
    $architecture = ''
    if ($lower -match '(arm64|aarch64)') { $architecture = 'arm64' }
    elseif ($lower -match '(x64|x86_64|win64|amd64|64[-_ ]?bit)') { $architecture = 'x64' }
    elseif ($lower -match '(x86|win32|i[36]86|32[-_ ]?bit)') { $architecture = 'x86' }
    elseif ($lower -match '(?<![a-z])arm(?![a-z])') { $architecture = 'arm' }
    $scores = @{ Portable = 50; Archive = 40; Exe = 30; Installer = 20; Msi = 15; Paf = 10 }
    $score = 0
    if ($scores.ContainsKey($kind)) { $score = $scores[$kind] }
    switch ($architecture) { 'x64' { $score += 5 } '' { $score += 3 } 'x86' { $score += 1 } default { $score -= 5 } }
    return [ordered]@{
        Kind = $kind; KindLabel = $label; Architecture = $architecture; Blockers = @($blockers); Score = $score
        Usable = ($blockers.Count -eq 0); Installer = (@('Installer', 'Msi', 'Paf') -contains $kind)
        PreRelease = (Test-EnginePreRelease $Name)
    }
}

function Get-SearchKindReasons {
    param($Kind)
    $reasons = @($Kind.KindLabel)
    if ($Kind.Architecture) { $reasons += $Kind.Architecture }
    return $reasons
}

function ConvertTo-SearchVersionRule {
    # A regex for the whole text with its version generalised: "QuickView-2.5.0-win64.zip" gives
    # ^QuickView-(?<version>\d+(?:\.\d+)+)-win64\.zip$. Without the version in it the text stays literal.
    param([string]$Text, [string]$Version)
    $escaped = [regex]::Escape([string]$Text)
    if ($Version) {
        $at = ([string]$Text).IndexOf($Version)
        if ($at -ge 0) {
            $pattern = $script:SearchVersionPattern
            if ($Version -notmatch '\.') { $pattern = '(?<version>\d+)' }
            $escaped = [regex]::Escape($Text.Substring(0, $at)) + $pattern + [regex]::Escape($Text.Substring($at + $Version.Length))
        }
    }
    return '^' + $escaped + '$'
}

function Find-SearchGitHub {
    param([string]$Query)
    $uri = 'https://api.github.com/search/repositories?q=' + [Uri]::EscapeDataString($Query + ' in:name,description') + '&per_page=10'
    $found = Invoke-EngineSourceJson -Url $uri -What 'GitHub 저장소 검색'
    $rows = @()
    foreach ($item in @($found.items)) {
        $penalty = 0
        if ($item.fork -eq $true) { $penalty += 3 }
        if ($item.archived -eq $true) { $penalty += 3 }
        $row = New-SearchRow -Provider 'GitHub' -Query $Query -Name ([string]$item.name) -Id ([string]$item.full_name) `
            -SourceUrl ([string]$item.html_url) -Text ([string]$item.description) -Penalty $penalty -Confidence 0 `
            -Extra ([ordered]@{ Repo = [string]$item.full_name; Description = [string]$item.description; Stars = [int]$item.stargazers_count })
        if ($null -ne $row) { $rows += $row }
    }
    return @{ Rows = $rows; Notes = @() }
}

function Get-SearchWinGetPackages {
    # Every package of microsoft/winget-pkgs from its tree: Id, Folder (manifests/…/{Id parts}) and its
    # version folders.
    $tree = Invoke-EngineSourceJson -Url 'https://api.github.com/repos/microsoft/winget-pkgs/git/trees/master?recursive=1' -What 'WinGet 저장소(microsoft/winget-pkgs)'
    $packages = @{ '' = @{ Truncated = ($tree.truncated -eq $true) } }
    foreach ($item in @($tree.tree)) {
        $found = [regex]::Match([string]$item.path, '^(?<folder>manifests/[^/]+/.+)/(?<version>[^/]+)/(?<id>[^/]+)\.yaml$')
        if ($item.type -ne 'blob' -or -not $found.Success -or $found.Groups['id'].Value -match '\.(installer|locale\..+)$') { continue }
        $id = $found.Groups['id'].Value
        if (-not $packages.ContainsKey($id)) { $packages[$id] = @{ Id = $id; Folder = $found.Groups['folder'].Value; Versions = @() } }
        $packages[$id].Versions += $found.Groups['version'].Value
    }
    return $packages
}

function Get-SearchWinGetLatest {
    param($Package)
    $latest = ''
    foreach ($version in $Package.Versions) { if ($latest -eq '' -or (Compare-EngineVersion $version $latest) -gt 0) { $latest = $version } }
    return $latest
}

function Find-SearchWinGet {
    param([string]$Query)
    $packages = Get-SearchWinGetPackages
    $words = @($Query.ToLowerInvariant().Split(' ', [System.StringSplitOptions]::RemoveEmptyEntries))
    $hits = @($packages.Values | Where-Object { $id = ([string]$_.Id).ToLowerInvariant(); $id -and @($words | Where-Object { -not $id.Contains($_) }).Count -eq 0 } | Sort-Object { $_.Id } | Select-Object -First 8)
    $rows = @(); $notes = @(); $refusals = @()
    if ($packages[''].Truncated) { $notes += 'WinGet: 저장소 목록이 잘려 일부 패키지는 찾지 못했을 수 있습니다.' }
    foreach ($package in $hits) {
        $version = Get-SearchWinGetLatest $package
        $base = 'https://raw.githubusercontent.com/microsoft/winget-pkgs/master/' + $package.Folder + '/' + $version + '/' + $package.Id
        try { $locale = (Read-EngineWinGetManifest ([string](Invoke-EngineSourceRequest -Url ($base + '.locale.en-US.yaml') -What ('WinGet ' + $package.Id + ' 정보')).Text)).Root }
        catch {
            $message = Get-SearchErrorText $_
            if (Test-SearchRefusal $message) { $refusals += $message } else { $notes += ('WinGet: ' + $message) }
            continue
        }
        $name = [string]$locale['PackageName']
        if ($name.Length -eq 0) { $name = $package.Id }
        $penalty = 0
        if (Test-EnginePreRelease $version) { $penalty += 2 }
        $row = New-SearchRow -Provider 'WinGet' -Query $Query -Name $name -Id $package.Id -Version $version `
            -SourceUrl ('https://github.com/microsoft/winget-pkgs/tree/master/' + $package.Folder) -Text ([string]$locale['ShortDescription']) `
            -Penalty $penalty -Confidence 0 -Extra ([ordered]@{
                WinGetPackageId = $package.Id; Publisher = [string]$locale['Publisher']; ManifestPath = ($package.Folder + '/' + $version)
                Description = [string]$locale['ShortDescription'] })
        if ($null -ne $row) { $rows += $row }
    }
    if ($rows.Count -eq 0 -and $refusals.Count -gt 0) { throw $refusals[0] }
    foreach ($message in $refusals) { $notes += ('WinGet: ' + $message) }
    # Related packages (AlphaSoft.QuickView.Beta next to AlphaSoft.QuickView) go under their main package.
    $ordered = @()
    foreach ($row in @($rows | Sort-Object { $_.Score }, { $_.Id })) {
        if (@($rows | Where-Object { $row.Id.StartsWith($_.Id + '.', [System.StringComparison]::OrdinalIgnoreCase) }).Count -gt 0) { continue }
        $children = @($rows | Where-Object { $_.Id.StartsWith($row.Id + '.', [System.StringComparison]::OrdinalIgnoreCase) })
        if ($children.Count -gt 0) { $row.VariantLabel = '정식' }
        $ordered += $row
        foreach ($child in $children) {
            $child.VariantLabel = $child.Id.Substring($row.Id.Length + 1)
            $child.VariantChild = $true
            $ordered += $child
        }
    }
    return @{ Rows = $ordered; Notes = $notes }
}

function Find-SearchScoop {
    param([string]$Query)
    $words = @($Query.ToLowerInvariant().Split(' ', [System.StringSplitOptions]::RemoveEmptyEntries))
    $rows = @(); $notes = @(); $refusals = @()
    foreach ($bucket in @($script:SearchScoopBuckets.Keys)) {
        $repo = $script:SearchScoopBuckets[$bucket]
        try { $tree = Invoke-EngineSourceJson -Url ('https://api.github.com/repos/' + $repo + '/git/trees/master?recursive=1') -What ('Scoop ' + $bucket + ' Bucket') }
        catch {
            $message = Get-SearchErrorText $_
            if (Test-SearchRefusal $message) { $refusals += $message } else { $notes += ('Scoop: ' + $message) }
            continue
        }
        foreach ($item in @($tree.tree)) {
            $found = [regex]::Match([string]$item.path, '^bucket/(?<m>[^/]+)\.json$')
            if (-not $found.Success) { continue }
            $manifest = $found.Groups['m'].Value
            if (@($words | Where-Object { -not $manifest.ToLowerInvariant().Contains($_) }).Count -gt 0) { continue }
            try { $json = Invoke-EngineSourceJson -Url ('https://raw.githubusercontent.com/' + $repo + '/master/bucket/' + [Uri]::EscapeDataString($manifest) + '.json') -What ('Scoop ' + $bucket + '/' + $manifest + ' manifest') }
            catch {
                $message = Get-SearchErrorText $_
                if (Test-SearchRefusal $message) { $refusals += $message } else { $notes += ('Scoop: ' + $message) }
                continue
            }
            $penalty = 0
            if ($bucket -eq 'versions' -or (Test-EnginePreRelease ([string]$json.version))) { $penalty += 2 }
            $row = New-SearchRow -Provider 'Scoop' -Query $Query -Name $manifest -Id ($bucket + '/' + $manifest) -Version ([string]$json.version) `
                -SourceUrl ('https://github.com/' + $repo + '/blob/master/bucket/' + [Uri]::EscapeDataString($manifest) + '.json') -Text ([string]$json.description) `
                -Penalty $penalty -Confidence 0 -Extra ([ordered]@{ ScoopBucket = $bucket; ScoopBucketRepo = $repo; ScoopManifest = $manifest; Description = [string]$json.description; Homepage = [string]$json.homepage })
            if ($null -ne $row) { $rows += $row }
        }
    }
    if ($rows.Count -eq 0 -and $refusals.Count -gt 0) { throw $refusals[0] }
    foreach ($message in $refusals) { $notes += ('Scoop: ' + $message) }
    return @{ Rows = $rows; Notes = $notes }
}

function Get-SearchPortableAppsFolder {
    # The packages of one PortableApps folder: the newest regular and online-installer .paf.exe
    # ({Prefix}_{version}.paf.exe, {Prefix}_{version}_online.paf.exe); development builds are left out.
    param([string]$Folder)
    $url = 'https://sourceforge.net/projects/portableapps/files/' + (ConvertTo-EngineUrlPath $Folder) + '/'
    $listing = Get-EngineSourceForgeRows (Invoke-EngineSourceRequest -Url $url -What ('PortableApps ' + $Folder + ' 폴더')).Text
    $info = [ordered]@{ Prefix = ''; FileName = ''; Version = ''; OnlineFileName = ''; OnlineVersion = ''; OnlineOnly = $false; OnlineNewer = $false }
    foreach ($file in @($listing | Where-Object { -not $_.Folder })) {
        $found = [regex]::Match($file.Name, '(?i)^(?<prefix>[^_]+)_(?<version>\d+(?:\.\d+)*)(?<tail>(?:_[a-z0-9]+)*)\.paf\.exe$')
        if (-not $found.Success) { continue }
        $tail = $found.Groups['tail'].Value
        $version = $found.Groups['version'].Value
        if ($tail -ieq '_online') {
            if ($info.OnlineVersion -eq '' -or (Compare-EngineVersion $version $info.OnlineVersion) -gt 0) { $info.OnlineVersion = $version; $info.OnlineFileName = $file.Name; $info.Prefix = $found.Groups['prefix'].Value }
        }
        elseif (-not (Test-EnginePreRelease $tail.Replace('_', ' '))) {
            if ($info.Version -eq '' -or (Compare-EngineVersion $version $info.Version) -gt 0) { $info.Version = $version; $info.FileName = $file.Name; $info.Prefix = $found.Groups['prefix'].Value }
        }
    }
    $info.OnlineOnly = ($info.FileName -eq '' -and $info.OnlineFileName -ne '')
    $info.OnlineNewer = ($info.FileName -ne '' -and $info.OnlineFileName -ne '' -and (Compare-EngineVersion $info.OnlineVersion $info.Version) -gt 0)
    return $info
}

function Find-SearchPortableApps {
    param([string]$Query)
    $listing = Get-EngineSourceForgeRows (Invoke-EngineSourceRequest -Url 'https://sourceforge.net/projects/portableapps/files/' -What 'PortableApps 목록').Text
    $rows = @(); $notes = @(); $refusals = @()
    $candidates = @()
    foreach ($folder in @($listing | Where-Object { $_.Folder })) {
        $match = Get-SearchMatch -Query $Query -Name ($folder.Name -replace '(?i)\s*portable$', '') -Id $folder.Name
        if ($null -ne $match) { $candidates += @{ Folder = $folder.Name; Score = $match.Score } }
    }
    foreach ($candidate in @($candidates | Sort-Object { $_.Score } | Select-Object -First 5)) {
        try { $info = Get-SearchPortableAppsFolder $candidate.Folder }
        catch {
            $message = Get-SearchErrorText $_
            if (Test-SearchRefusal $message) { $refusals += $message } else { $notes += ('PortableApps: ' + $message) }
            continue
        }
        if ($info.Prefix -eq '') { continue }
        $version = $info.Version
        $penalty = 0
        if ($info.OnlineOnly) { $version = $info.OnlineVersion; $penalty = 3 }
        $row = New-SearchRow -Provider 'PortableApps' -Query $Query -Name $candidate.Folder -MatchName ($candidate.Folder -replace '(?i)\s*portable$', '') -Id $candidate.Folder -Version $version `
            -SourceUrl ('https://sourceforge.net/projects/portableapps/files/' + (ConvertTo-EngineUrlPath $candidate.Folder) + '/') -Penalty $penalty `
            -Extra ([ordered]@{ PortableAppsFolder = $candidate.Folder; PortableAppsFilePrefix = $info.Prefix })
        if ($null -ne $row) { $rows += $row }
    }
    if ($rows.Count -eq 0 -and $refusals.Count -gt 0) { throw $refusals[0] }
    foreach ($message in $refusals) { $notes += ('PortableApps: ' + $message) }
    return @{ Rows = $rows; Notes = $notes }
}

function Find-SearchSourceForge {
    param([string]$Query)
    $html = (Invoke-EngineSourceRequest -Url ('https://sourceforge.net/directory/?q=' + [Uri]::EscapeDataString($Query)) -What 'SourceForge 검색').Text
    $rows = @()
    foreach ($found in [regex]::Matches($html, '(?is)<li\s+class="result"\s+data-project="(?<id>[^"]+)"[^>]*>(?<card>.*?)</li>')) {
        $card = $found.Groups['card'].Value
        $id = $found.Groups['id'].Value
        if ($id -eq 'portableapps') { continue }
        $name = ConvertTo-EnginePageText ([regex]::Match($card, '(?is)<h2[^>]*>(?<t>.*?)</h2>').Groups['t'].Value)
        $summary = ConvertTo-EnginePageText ([regex]::Match($card, '(?is)class="result-heading-summary"[^>]*>(?<t>.*?)</p>').Groups['t'].Value)
        $weekly = [regex]::Match($card, '(?i)(?<n>[\d,]+)\s+weekly downloads').Groups['n'].Value -replace ',', ''
        $updated = [regex]::Match($card, '(?i)<time\s+datetime="(?<d>[^"]+)"').Groups['d'].Value
        $mirror = [regex]::IsMatch($card, '(?i)class="mirror"')
        $downloads = 0
        [void][int]::TryParse($weekly, [ref]$downloads)
        $penalty = 0
        if ($mirror) { $penalty += 3 }
        if ($name.Length -eq 0) { $name = $id }
        $row = New-SearchRow -Provider 'SourceForge' -Query $Query -Name $name -Id $id -SourceUrl ('https://sourceforge.net/projects/' + $id + '/') `
            -Text $summary -Penalty $penalty -Extra ([ordered]@{ SourceForgeProject = $id; Summary = $summary; LastUpdate = $updated; WeeklyDownloads = [int]$downloads; Mirror = [bool]$mirror })
        if ($null -ne $row) { $rows += $row }
    }
    return @{ Rows = $rows; Notes = @() }
}

function Find-SearchFileHorse {
    param([string]$Query)
    $html = (Invoke-EngineSourceRequest -Url ('https://www.filehorse.com/search?q=' + [Uri]::EscapeDataString($Query)) -What 'FileHorse 검색').Text
    $rows = @()
    foreach ($found in [regex]::Matches($html, '(?is)<div\s+class="search-result"[^>]*>(?<card>.*?)</div>')) {
        $card = $found.Groups['card'].Value
        $link = [regex]::Match($card, '(?is)<a[^>]*href="(?<u>[^"]+)"[^>]*>(?<t>.*?)</a>')
        if (-not $link.Success) { continue }
        $url = (New-Object Uri(([Uri]'https://www.filehorse.com/'), [System.Net.WebUtility]::HtmlDecode($link.Groups['u'].Value))).AbsoluteUri
        $slug = [regex]::Match($url, '/download-(?<s>[^/]+)').Groups['s'].Value
        $version = ConvertTo-EnginePageText ([regex]::Match($card, '(?is)class="version"[^>]*>(?<v>.*?)<').Groups['v'].Value)
        $summary = ConvertTo-EnginePageText ([regex]::Match($card, '(?is)<p[^>]*>(?<t>.*?)</p>').Groups['t'].Value)
        $row = New-SearchRow -Provider 'FileHorse' -Query $Query -Name (ConvertTo-EnginePageText $link.Groups['t'].Value) -Id $slug -Version $version `
            -SourceUrl $url -Text $summary -Confidence 2 -Extra ([ordered]@{ FileHorsePageUrl = $url; Description = $summary })
        if ($null -ne $row) { $rows += $row }
    }
    return @{ Rows = $rows; Notes = @() }
}

function Get-SearchChocolateyEntries {
    # The Atom entries of a Chocolatey OData answer as Id, Version, Title, Summary, DownloadCount, flags.
    param([string]$Xml)
    $document = New-Object System.Xml.XmlDocument
    $document.LoadXml($Xml)
    $entries = @()
    foreach ($entry in @($document.SelectNodes("//*[local-name()='entry']"))) {
        $value = { param($name) $node = $entry.SelectSingleNode(".//*[local-name()='properties']/*[local-name()='" + $name + "']"); if ($null -eq $node) { '' } else { $node.InnerText } }
        $count = 0
        [void][int]::TryParse((& $value 'DownloadCount'), [ref]$count)
        $entries += [ordered]@{
            Id = (& $value 'Id'); Version = (& $value 'Version'); Title = (& $value 'Title'); Summary = (& $value 'Summary')
            DownloadCount = $count; IsLatest = ((& $value 'IsLatestVersion') -eq 'true'); IsPrerelease = ((& $value 'IsPrerelease') -eq 'true')
        }
    }
    return , $entries
}

function Find-SearchChocolatey {
    param([string]$Query)
    $term = [Uri]::EscapeDataString("'" + $Query.Replace("'", "''") + "'")
    $uri = 'https://community.chocolatey.org/api/v2/Search()?searchTerm=' + $term + "&targetFramework=''&includePrerelease=false&`$top=10"
    $rows = @()
    foreach ($entry in (Get-SearchChocolateyEntries (Invoke-EngineSourceRequest -Url $uri -What 'Chocolatey 검색').Text)) {
        $name = $entry.Title
        if ($name.Length -eq 0) { $name = $entry.Id }
        $row = New-SearchRow -Provider 'Chocolatey' -Query $Query -Name $name -Id $entry.Id -Version $entry.Version `
            -SourceUrl ('https://community.chocolatey.org/packages/' + $entry.Id) -Text $entry.Summary `
            -Extra ([ordered]@{ ChocolateyPackageId = $entry.Id; Description = $entry.Summary; DownloadCount = [int]$entry.DownloadCount })
        if ($null -ne $row) { $rows += $row }
    }
    return @{ Rows = $rows; Notes = @() }
}

function Invoke-SearchProvider {
    # One source's answer: Provider, Rows (best first, ranked), Ok, Refused, Note, Warnings. Never throws.
    param([string]$Provider, [string]$Query)
    $result = [ordered]@{ Provider = $Provider; Rows = @(); Ok = $true; Refused = $false; Note = ''; Warnings = @() }
    try {
        switch ($Provider) {
            'GitHub' { $found = Find-SearchGitHub -Query $Query }
            'WinGet' { $found = Find-SearchWinGet -Query $Query }
            'Scoop' { $found = Find-SearchScoop -Query $Query }
            'PortableApps' { $found = Find-SearchPortableApps -Query $Query }
            'SourceForge' { $found = Find-SearchSourceForge -Query $Query }
            'FileHorse' { $found = Find-SearchFileHorse -Query $Query }
            'Chocolatey' { $found = Find-SearchChocolatey -Query $Query }
            default { throw ('알 수 없는 검색 출처입니다: ' + $Provider) }
        }
        $rows = @($found.Rows)
        if ($Provider -ne 'WinGet') { $rows = @($rows | Sort-Object { $_.Score }, { $_.MatchScore }) }
        for ($i = 0; $i -lt $rows.Count; $i++) { $rows[$i].ProviderRank = $i }
        $result.Rows = $rows
        $result.Warnings = @($found.Notes)
    }
    catch {
        $message = Get-SearchErrorText $_
        $result.Ok = $false
        $result.Refused = (Test-SearchRefusal $message)
        $result.Note = $message
        $result.Warnings = @($Provider + ': ' + $message)
    }
    return $result
}

function Invoke-SearchAllProviders {
    # Every source in its own runspace, which gets the engine's functions, the GitHub token and the cancel
    # folder; $OnDone gets each result as soon as that source ends.
    param([string]$Query, [scriptblock]$OnDone)
    $token = ''
    try { $token = [string](Get-EngineGitHubToken (Get-EngineValue (Read-EngineConfig) 'Settings')) } catch { }
    $state = [System.Management.Automation.Runspaces.InitialSessionState]::CreateDefault()
    foreach ($command in @(Get-Command -CommandType Function)) {
        if ($command.Name -like '*-Search*' -or $command.Name -like '*-Engine*') {
            $state.Commands.Add((New-Object System.Management.Automation.Runspaces.SessionStateFunctionEntry($command.Name, $command.Definition)))
        }
    }
    $shared = @{ SearchScoopBuckets = $script:SearchScoopBuckets; SearchVersionPattern = $script:SearchVersionPattern
        EngineSourceToken = $token; EngineControlDirectory = $script:EngineControlDirectory }
    foreach ($name in $shared.Keys) {
        $state.Variables.Add((New-Object System.Management.Automation.Runspaces.SessionStateVariableEntry($name, $shared[$name], '')))
    }
    $pool = [runspacefactory]::CreateRunspacePool(1, $script:SearchProviderNames.Count, $state, $Host)
    $pool.Open()
    $jobs = @()
    try {
        foreach ($provider in $script:SearchProviderNames) {
            $shell = [powershell]::Create()
            $shell.RunspacePool = $pool
            [void]$shell.AddScript('param($Provider, $Query) $ErrorActionPreference = ''Stop''; Invoke-SearchProvider -Provider $Provider -Query $Query')
            [void]$shell.AddArgument($provider).AddArgument($Query)
            $jobs += @{ Provider = $provider; Shell = $shell; Handle = $shell.BeginInvoke(); Done = $false }
        }
        $results = @{}
        while ($results.Count -lt $jobs.Count) {
            Assert-EngineNotCancelled
            foreach ($job in $jobs) {
                if ($job.Done -or -not $job.Handle.IsCompleted) { continue }
                $job.Done = $true
                $output = $null
                try { $output = @($job.Shell.EndInvoke($job.Handle)) | Select-Object -Last 1 }
                catch { $output = $null }
                if ($null -eq $output) {
                    $output = [ordered]@{ Provider = $job.Provider; Rows = @(); Ok = $false; Refused = $false; Note = '검색을 끝내지 못했습니다.'; Warnings = @($job.Provider + ': 검색을 끝내지 못했습니다.') }
                }
                $results[$job.Provider] = $output
                & $OnDone $output $results.Count
            }
            if ($results.Count -lt $jobs.Count) { Start-Sleep -Milliseconds 40 }
        }
        return $results
    }
    finally {
        # A cancelled search does not wait for the sources still asking: they are stopped in the background.
        $open = @($jobs | Where-Object { -not $_.Done })
        foreach ($job in $open) { try { [void]$job.Shell.BeginStop($null, $null) } catch { } }
        if ($open.Count -eq 0) {
            foreach ($job in $jobs) { try { $job.Shell.Dispose() } catch { } }
            try { $pool.Close(); $pool.Dispose() } catch { }
        }
    }
}

function Get-SearchQuery {
    param($Request)
    $query = ([string](Get-EngineValue $Request.Data 'Query' '')).Trim()
    if ($query.Length -eq 0) { Stop-EngineAction -Message '검색어를 입력하세요.' }
    return $query
}

function ConvertTo-SearchProviderStatus {
    param($Result)
    return [ordered]@{ Provider = $Result.Provider; Count = [int]@($Result.Rows).Count; Ok = [bool]$Result.Ok; Refused = [bool]$Result.Refused; Note = [string]$Result.Note }
}

$script:EngineActions['searchPrograms'] = {
    param($Request)
    $query = Get-SearchQuery $Request
    $total = $script:SearchProviderNames.Count
    $results = Invoke-SearchAllProviders -Query $query -OnDone {
        param($Result, $Done)
        $item = ConvertTo-SearchProviderStatus $Result
        $item.Rows = @($Result.Rows)
        $item.Done = [int]$Done
        $item.Total = [int]$total
        Write-EngineProgress -Status ('통합 검색 중 · 출처 ' + $Done + '/' + $total + ' 끝') -Detail $Result.Provider -Kind 'searchProvider' -Item $item
    }
    $rows = @(); $warnings = @(); $providers = @()
    foreach ($provider in $script:SearchProviderNames) {
        $result = $results[$provider]
        $rows += @($result.Rows)
        $warnings += @($result.Warnings)
        $providers += (ConvertTo-SearchProviderStatus $result)
    }
    if ($rows.Count -eq 0 -and @($providers | Where-Object { -not $_.Ok }).Count -eq 0) {
        $message = "통합 검색 결과가 없습니다 ('" + $query + "')"
        if ($warnings.Count -gt 0) { $message += "`n검색 중 참고`n" + ((@($warnings) | ForEach-Object { '- ' + $_ }) -join "`n") }
        return New-EngineResponse -Success $false -Message $message -Data ([ordered]@{ Rows = @(); Warnings = @($warnings); Providers = @($providers) })
    }
    New-EngineResponse -Message ('검색 결과 ' + $rows.Count + '개') -Data ([ordered]@{ Rows = @($rows); Warnings = @($warnings); Providers = @($providers) })
}

$script:EngineActions['searchProvider'] = {
    param($Request)
    $query = Get-SearchQuery $Request
    $provider = [string](Get-EngineValue $Request.Data 'Provider' '')
    $known = @($script:SearchProviderNames | Where-Object { $_ -ieq $provider })
    if ($known.Count -eq 0) { Stop-EngineAction -Message ('알 수 없는 검색 출처입니다: ' + $provider) }
    $result = Invoke-SearchProvider -Provider $known[0] -Query $query
    if (-not $result.Ok) {
        return New-EngineResponse -Success $false -Message ($known[0] + ' 검색 실패: ' + $result.Note) -Data ([ordered]@{ Providers = @(ConvertTo-SearchProviderStatus $result) })
    }
    New-EngineResponse -Message ('검색 결과 ' + @($result.Rows).Count + '개') -Data ([ordered]@{
        Rows = @($result.Rows); Warnings = @($result.Warnings); Providers = @(ConvertTo-SearchProviderStatus $result) })
}

function Get-SearchGitHubRelease {
    # The latest release (or, with pre-releases, the newest one that is not a draft).
    param([string]$Repo, [bool]$IncludePreRelease)
    $label = 'GitHub 저장소 ' + $Repo
    if ($IncludePreRelease) {
        $list = Invoke-EngineSourceJson -Url ('https://api.github.com/repos/' + $Repo + '/releases?per_page=20') -What $label
        foreach ($release in $list) { if ($release.draft -ne $true) { return $release } }
        throw ($label + '에 릴리스가 없습니다.')
    }
    $latest = Invoke-EngineSourceRequest -Url ('https://api.github.com/repos/' + $Repo + '/releases/latest') -What $label -AllowMissing
    if ($null -eq $latest) {
        if ($null -eq (Invoke-EngineSourceRequest -Url ('https://api.github.com/repos/' + $Repo) -What $label -AllowMissing)) { throw ($label + '을(를) 찾을 수 없습니다(HTTP 404 Not Found).') }
        throw ($label + '에 정식 릴리스가 없습니다. 시험판까지 보려면 시험판 포함을 켜세요.')
    }
    return ($latest.Text | ConvertFrom-Json)
}

function Get-SearchAssetWildcard {
    # The release file whose name is the obvious pick (a Windows program file, best by kind and x64), as a
    # wildcard with the version part as *; "" when no single file stands out.
    param($Assets, [string]$Version)
    $ranked = @()
    foreach ($asset in @($Assets)) {
        $kind = Get-SearchFileKind ([string]$asset.name)
        if ($kind.Usable -and -not $kind.PreRelease) { $ranked += @{ Name = [string]$asset.name; Score = $kind.Score } }
    }
    $ranked = @($ranked | Sort-Object { - $_.Score })
    if ($ranked.Count -eq 0 -or ($ranked.Count -gt 1 -and $ranked[1].Score -eq $ranked[0].Score)) { return '' }
    $name = $ranked[0].Name
    $part = $Version
    if (-not $part -or $name.IndexOf($part) -lt 0) { $part = Get-EngineFileNameVersion $name }
    if ($part -and $name.IndexOf($part) -ge 0) { return $name.Substring(0, $name.IndexOf($part)) + '*' + $name.Substring($name.IndexOf($part) + $part.Length) }
    return $name
}

$script:EngineActions['getGitHubReleaseAssets'] = {
    param($Request)
    $app = Get-EngineValue $Request.Data 'App'
    $repo = Get-EngineGitHubRepo ([string](Get-EngineValue $app 'Repo' ''))
    if ($repo.Length -eq 0) { Stop-EngineAction -Message 'GitHub 저장소(owner/repo)를 입력하세요.' }
    $release = Get-SearchGitHubRelease -Repo $repo -IncludePreRelease ((Get-EngineValue $app 'IncludePreRelease' $false) -eq $true)
    $assets = @()
    foreach ($asset in @($release.assets)) {
        $assets += [ordered]@{ Name = [string]$asset.name; Size = [long]$asset.size; Url = [string]$asset.browser_download_url }
    }
    New-EngineResponse -Message ('릴리스 파일 ' + $assets.Count + '개') -Data ([ordered]@{
        Assets = @($assets); Version = (Get-EngineTagVersion $release.tag_name); Tag = [string]$release.tag_name; PreRelease = ($release.prerelease -eq $true) })
}

function Get-SearchSourceForgeAutoConfig {
    # engine-sources.md §3.7: the recommended release gives the folder (and whether each version has its
    # own folder), the folder's files become candidates with a file rule each, and the recommended file is
    # picked when it is a usable Windows file.
    param([string]$Project, [string]$Name)
    $id = ([string]$Project).Trim()
    $fromUrl = [regex]::Match($id, '(?i)sourceforge\.net/(?:projects|p)/([^/?#\s]+)')
    if ($fromUrl.Success) { $id = $fromUrl.Groups[1].Value }
    if ($id.Length -eq 0) { Stop-EngineAction -Message 'SourceForge 프로젝트 ID를 입력하세요.' }
    $best = (Invoke-EngineSourceJson -Url ('https://sourceforge.net/projects/' + $id + '/best_release.json') -What ('SourceForge 프로젝트 ' + $id)).release
    $bestPath = ''
    if ($null -ne $best) { $bestPath = ([string]$best.filename).Trim('/') }
    $bestName = $bestPath.Split('/')[-1]
    $folder = ''
    if ($bestPath.Contains('/')) { $folder = $bestPath.Substring(0, $bestPath.LastIndexOf('/')) }
    $version = Get-EngineFileNameVersion $bestName
    $path = $folder
    $folderRule = ''
    $leaf = $folder.Split('/')[-1]
    if ($leaf.Length -gt 0 -and $version.Length -gt 0 -and (Get-EngineFileNameVersion $leaf) -eq $version) {
        # Each version has its own folder: the path is the parent, the folder is found by its version.
        $path = ''
        if ($folder.Contains('/')) { $path = $folder.Substring(0, $folder.LastIndexOf('/')) }
        $folderRule = ConvertTo-SearchVersionRule -Text $leaf -Version $version
    }
    $pageUrl = 'https://sourceforge.net/projects/' + $id + '/files/'
    $listing = Get-EngineSourceForgeRows (Invoke-EngineSourceRequest -Url ($pageUrl + (ConvertTo-EngineUrlPath $folder) + '/') -What ('SourceForge ' + $id + ' 파일 목록')).Text
    $candidates = @()
    foreach ($file in @($listing | Where-Object { -not $_.Folder })) {
        $kind = Get-SearchFileKind $file.Name
        $fileVersion = Get-EngineFileNameVersion $file.Name
        $reasons = @(Get-SearchKindReasons $kind)
        $blockers = @($kind.Blockers)
        if ($file.Name -eq $bestName) { $reasons = @('SourceForge 권장 파일') + $reasons }
        if ($version -and $fileVersion -and (Compare-EngineVersion $fileVersion $version) -lt 0) { $blockers += ('이전 버전(' + $fileVersion + ')') }
        if ($kind.PreRelease) { $blockers += '시험판' }
        $relative = ($folder + '/' + $file.Name).Trim('/')
        $candidates += [ordered]@{
            Url = 'https://sourceforge.net/projects/' + $id + '/files/' + (ConvertTo-EngineUrlPath $relative) + '/download'
            FileName = $file.Name; Host = 'sourceforge.net'; Kind = $kind.Kind; KindLabel = $kind.KindLabel; Architecture = $kind.Architecture
            Version = $fileVersion; Score = [int]$kind.Score; Recommended = ($blockers.Count -eq 0 -and ($file.Name -eq $bestName -or -not $kind.Installer))
            Reasons = @($reasons); Blockers = @($blockers); LinkVersion = $fileVersion
            SourceForgeFileRegex = (ConvertTo-SearchVersionRule -Text $file.Name -Version $fileVersion)
            SourceForgePath = $path; SourceForgeFolderVersionRegex = $folderRule
        }
    }
    $candidates = @($candidates | Sort-Object { -[int]$_.Recommended }, { - $_.Score })
    $chosen = @($candidates | Where-Object { $_.FileName -eq $bestName -and $_.Blockers.Count -eq 0 }) | Select-Object -First 1
    $summary = [ordered]@{
        Provider = 'SourceForge'; Name = $Name; Version = $version; PageUrl = $pageUrl; SiteFileName = $bestName
        DownloadUrl = ''; FileName = ''; FileKind = ''; IsPortable = $false; InstallMode = 'Auto'; Decision = 'Choose'; Complete = $false
        Reason = '받을 파일을 고르세요.'; Warnings = @(); OtherFiles = @()
        Fields = [ordered]@{ SourceForgeProject = $id; SourceForgePath = $path; SourceForgeFolderVersionRegex = $folderRule; SourceForgeFileRegex = '' }
        Candidates = @($candidates)
    }
    if ([string]::IsNullOrEmpty($summary.Name)) { $summary.Name = $id }
    if ($null -eq $best) { $summary.Reason = 'SourceForge가 권장 파일을 알려주지 않았습니다. 받을 파일을 고르세요.' }
    if ($null -ne $chosen) {
        $summary.DownloadUrl = $chosen.Url; $summary.FileName = $chosen.FileName; $summary.FileKind = $chosen.KindLabel
        $summary.IsPortable = (@('Portable', 'Archive') -contains $chosen.Kind); $summary.Decision = 'Auto'
        $summary.Reason = ($chosen.Reasons -join ' · '); $summary.Complete = ($chosen.SourceForgeFileRegex.Length -gt 0)
        $summary.Fields.SourceForgeFileRegex = $chosen.SourceForgeFileRegex
    }
    return $summary
}

$script:EngineActions['sourceForgeAutoConfig'] = {
    param($Request)
    $summary = Get-SearchSourceForgeAutoConfig -Project ([string](Get-EngineValue $Request.Data 'Project' '')) -Name ([string](Get-EngineValue $Request.Data 'Name' ''))
    New-EngineResponse -Message 'SourceForge 파일 목록 확인 (저장 안 함)' -Data ([ordered]@{ AutoConfig = $summary })
}

function Get-SearchChocolateyAnalysis {
    # engine-sources.md §3.8: the newest stable version, its .nupkg read as a zip (scripts are never run),
    # and the program files inside it.
    param([string]$PackageId)
    $id = ([string]$PackageId).Trim()
    if ($id.Length -eq 0) { Stop-EngineAction -Message 'Chocolatey 패키지 ID를 입력하세요.' }
    $feed = 'https://community.chocolatey.org/api/v2/'
    $entries = Get-SearchChocolateyEntries (Invoke-EngineSourceRequest -Url ($feed + 'FindPackagesById()?id=' + [Uri]::EscapeDataString("'" + $id + "'")) -What ('Chocolatey 패키지 ' + $id)).Text
    $entry = @($entries | Where-Object { $_.IsLatest }) | Select-Object -First 1
    if ($null -eq $entry -and $entries.Count -gt 0) { $entry = (Get-EngineVersionOrder $entries)[0] }
    if ($null -eq $entry) { Stop-EngineAction -Message ('Chocolatey 패키지를 찾을 수 없습니다: ' + $id) }
    $package = Invoke-EngineSourceRequest -Url ($feed + 'package/' + $entry.Id + '/' + $entry.Version) -What ('Chocolatey 패키지 ' + $entry.Id + ' ' + $entry.Version + ' 다운로드')
    Add-Type -AssemblyName System.IO.Compression
    $zip = New-Object System.IO.Compression.ZipArchive((New-Object System.IO.MemoryStream(, $package.Bytes)), [System.IO.Compression.ZipArchiveMode]::Read)
    $title = $entry.Title; $downloads = $false
    $candidates = @()
    try {
        foreach ($item in @($zip.Entries)) {
            $path = $item.FullName.Replace('\', '/')
            $lower = $path.ToLowerInvariant()
            if ($lower.EndsWith('.nuspec')) {
                $reader = New-Object System.IO.StreamReader($item.Open())
                try { $spec = [xml]$reader.ReadToEnd() } finally { $reader.Dispose() }
                $node = $spec.SelectSingleNode("//*[local-name()='title']")
                if ($null -ne $node -and $node.InnerText) { $title = $node.InnerText }
                continue
            }
            if ($lower.EndsWith('.ps1')) {
                $reader = New-Object System.IO.StreamReader($item.Open())
                try { $script = $reader.ReadToEnd() } finally { $reader.Dispose() }
                if ($script -match '(?i)(-Url(64bit)?\s|Get-ChocolateyWebFile|Install-ChocolateyPackage\b)' -and $script -match '(?i)https?://') { $downloads = $true }
                continue
            }
            if ($lower -notmatch '^(tools|content)/' -or $lower -match '(^|/)(_rels|package)/' -or $lower -notmatch '\.(zip|7z|rar|exe|msi)$') { continue }
            $kind = Get-SearchFileKind ($path.Split('/')[-1])
            $mode = 'SingleFile'
            if ($kind.Kind -eq 'Archive' -or ($kind.Kind -eq 'Portable' -and $lower -match '\.(zip|7z|rar)$')) { $mode = 'Archive' }
            $usable = -not $kind.Installer -and $kind.Usable
            $blockers = @($kind.Blockers)
            if ($kind.Installer) { $blockers += '설치 프로그램(실행하지 않음)' }
            $candidates += [ordered]@{
                Path = $path; Kind = $kind.Kind; KindLabel = $kind.KindLabel; Architecture = $kind.Architecture; InstallMode = $mode
                Usable = [bool]$usable; Recommended = $false; Size = [long]$item.Length; Reasons = @(Get-SearchKindReasons $kind); Blockers = @($blockers)
                Score = [int]$kind.Score
            }
        }
    }
    finally { $zip.Dispose() }
    $usable = @($candidates | Where-Object { $_.Usable } | Sort-Object { - $_.Score })
    if ($usable.Count -gt 0 -and ($usable.Count -eq 1 -or $usable[1].Score -lt $usable[0].Score)) { $usable[0].Recommended = $true }
    $analysis = [ordered]@{
        PackageId = $entry.Id; Version = $entry.Version; Title = $title; Status = 'Ready'; StatusLabel = ''; Message = ''
        NeedsChoice = $false; ChosenPath = ''; Candidates = @($candidates)
    }
    if ($usable.Count -eq 0) {
        if ($downloads) { $analysis.Status = 'Unsupported'; $analysis.Message = '설치 스크립트가 인터넷에서 파일을 받는 패키지라 패키지 안에 쓸 파일이 없습니다(스크립트는 실행하지 않음).' }
        else { $analysis.Status = 'NoPayload'; $analysis.Message = '패키지 안에 쓸 프로그램 파일이 없습니다.' }
    }
    elseif ($usable.Count -eq 1) { $analysis.ChosenPath = $usable[0].Path }
    else { $analysis.Status = 'NeedsChoice'; $analysis.NeedsChoice = $true }
    return $analysis
}

$script:EngineActions['chocolateyAnalyze'] = {
    param($Request)
    $analysis = Get-SearchChocolateyAnalysis ([string](Get-EngineValue $Request.Data 'PackageId' ''))
    New-EngineResponse -Message 'Chocolatey 패키지 분석 (설치 스크립트 실행 안 함 · 저장 안 함)' -Data ([ordered]@{ Chocolatey = $analysis })
}

function Get-SearchHrefRule {
    # The full-href rule for a link: the version generalised, numeric query values as \d+.
    param([string]$Url, [string]$Version)
    $rule = ConvertTo-SearchVersionRule -Text $Url -Version $Version
    return [regex]::Replace($rule, '(?<=[?&][A-Za-z0-9_]+=)\d+(?=&|\$)', '\d+')
}

function Get-SearchAggregatorAutoConfig {
    # engine-sources.md §3.6: the FileHorse page gives the name and the version; the vendor's own download
    # page gives the files; one is picked when it clearly is the current Windows program file.
    param([string]$PageUrl, [string]$Name)
    $url = ([string]$PageUrl).Trim()
    $parsed = $null
    if (-not [Uri]::TryCreate($url, [UriKind]::Absolute, [ref]$parsed) -or $parsed.Host -notmatch '(^|\.)filehorse\.com$') {
        Stop-EngineAction -Message 'FileHorse 프로그램 페이지 주소(https://www.filehorse.com/download-…)를 입력하세요.'
    }
    $html = (Invoke-EngineSourceRequest -Url $url -What 'FileHorse 페이지').Text
    $heading = [regex]::Match($html, '(?is)<h1[^>]*>(?<name>.*?)<span[^>]*class="version"[^>]*>(?<version>.*?)</span>')
    $product = ConvertTo-EnginePageText $heading.Groups['name'].Value
    if ($product.Length -eq 0) { $product = ConvertTo-EnginePageText ([regex]::Match($html, '(?is)<h1[^>]*>(?<t>.*?)</h1>').Groups['t'].Value) }
    $version = ''
    $line = [regex]::Match($html, '(?i)Version:\s*' + [regex]::Escape($product) + '\s+(?<v>\d+(?:\.\d+)+)')
    if ($line.Success) { $version = $line.Groups['v'].Value } else { $version = Get-EngineFileNameVersion (ConvertTo-EnginePageText $heading.Groups['version'].Value) }
    $versionRule = ''
    if ($version -and $product) { $versionRule = 'Version:\s*' + ([regex]::Escape($product) -replace '\\ ', '\s+') + '\s+' + $script:SearchVersionPattern }
    $homepage = [System.Net.WebUtility]::HtmlDecode([regex]::Match($html, '(?is)Developer:\s*<a[^>]*href="(?<u>[^"]+)"').Groups['u'].Value)
    $official = [System.Net.WebUtility]::HtmlDecode([regex]::Match($html, '(?is)Official download page:\s*<a[^>]*href="(?<u>[^"]+)"').Groups['u'].Value)
    if ($official.Length -eq 0) { $official = $homepage }
    if ([string]::IsNullOrEmpty($Name)) { $Name = $product }
    $summary = [ordered]@{
        Provider = 'FileHorse'; Name = $Name; Version = $version; VersionFound = ($version.Length -gt 0); VersionChecked = $false
        PageUrl = $url; HomepageUrl = $homepage; OfficialPageUrl = $official; DownloadUrl = ''; FileName = ''; FileKind = ''
        SiteFileName = ''; LinkVersion = ''; IsPortable = $false; AllowedHosts = ''; InstallMode = 'Auto'; Complete = $false
        Decision = ''; Reason = ''; FileSearch = 'NotFound'; OtherFiles = @(); Warnings = @()
        Fields = [ordered]@{
            FileHorsePageUrl = $url; FileHorseVersionRegex = $versionRule; FileHorseOfficialPageUrl = $official
            FileHorseOfficialHrefRegex = ''; FileHorseOfficialAllowedHosts = ''; FileHorseDownloadFileName = ''
        }
        Candidates = @()
    }
    if (-not $summary.VersionFound) { $summary.Warnings += 'FileHorse 페이지에서 버전을 찾지 못했습니다.' }
    if ($official.Length -eq 0) { $summary.Reason = 'FileHorse 페이지에 공식 사이트 링크가 없습니다.'; return $summary }
    try { $page = Invoke-EngineSourceRequest -Url $official -What '공식 다운로드 페이지' }
    catch {
        # A site that refuses automatic lookup is not worked around.
        $summary.Reason = Get-SearchErrorText $_
        $summary.Warnings += $summary.Reason
        return $summary
    }
    $official = $page.Url
    $summary.OfficialPageUrl = $official; $summary.Fields.FileHorseOfficialPageUrl = $official
    $pageHost = ([Uri]$official).Host
    $links = Get-EnginePageLinks -Html ([string]$page.Text) -BaseUrl $official -AllowedHosts @($pageHost)
    $candidates = @()
    foreach ($link in $links) {
        if ($link.FileName -notmatch '(?i)\.(zip|7z|rar|exe|msi|tar\.gz|tgz|dmg|deb|rpm|appimage)$') { continue }
        $kind = Get-SearchFileKind $link.FileName
        $linkVersion = Get-EngineFileNameVersion $link.FileName
        $reasons = @(Get-SearchKindReasons $kind)
        $blockers = @($kind.Blockers)
        $versionMatch = 'Unknown'
        if ($linkVersion -and $version) {
            $order = Compare-EngineVersion $linkVersion $version
            if ($kind.PreRelease) { $versionMatch = 'PreRelease'; $blockers += ('시험판(' + $linkVersion + ')') }
            elseif ($order -eq 0) { $versionMatch = 'Same'; $reasons += ('FileHorse 버전 ' + $version + '과 같음') }
            elseif ($order -lt 0) { $versionMatch = 'Older'; $blockers += ('이전 버전(' + $linkVersion + ')') }
            else { $versionMatch = 'Newer'; $reasons += ('FileHorse보다 새 버전 ' + $linkVersion) }
        }
        $productMatch = 'Unknown'
        if ($product -and (ConvertTo-SearchKey $link.FileName).Contains((ConvertTo-SearchKey $product))) { $productMatch = 'Yes' }
        $allowed = @()
        try {
            $probe = Invoke-EngineWebRequest -Uri $link.Href -Method HEAD -TimeoutSec 30
            foreach ($hop in @($probe.Hops)) { $hopHost = ([Uri]$hop).Host; if ($hopHost -ne $pageHost -and $allowed -notcontains $hopHost) { $allowed += $hopHost } }
            if ([int]$probe.StatusCode -ge 400) { $blockers += ('링크 확인 실패(HTTP ' + $probe.StatusCode + ' ' + (Get-EngineHttpReason ([int]$probe.StatusCode)) + ')') }
        }
        catch { $blockers += ('링크 확인 실패: ' + (Get-SearchErrorText $_)) }
        # As the check reads the rule: the links it matches whole, at their highest version, must be one.
        $rule = Get-SearchHrefRule -Url $link.Href -Version $linkVersion
        $hits = @(foreach ($other in $links) {
            $whole = Get-EngineWholeMatch $rule $other.Href
            $otherVersion = Get-EngineMatchVersion $whole
            if ($null -ne $whole -and -not (Test-EnginePreRelease $otherVersion)) { [ordered]@{ Version = $otherVersion } }
        })
        $sameTop = 0
        if ($hits.Count -gt 0) { $topVersion = (Get-EngineVersionOrder $hits)[0].Version; $sameTop = @($hits | Where-Object { $_.Version -eq $topVersion }).Count }
        $warning = ''
        if ($sameTop -gt 1) { $warning = '링크 규칙이 지금 페이지의 최신 버전 링크 ' + $sameTop + '개에 맞습니다 · 링크 규칙을 좁혀 주세요.' }
        $score = [int]$kind.Score
        if ($blockers.Count -gt 0) { $score -= 100 }
        if ($productMatch -eq 'Yes') { $score += 5 }
        $candidates += [ordered]@{
            Url = $link.Href; FileName = $link.FileName; Host = $link.Host; FileNameSource = $link.FileNameSource; LinkText = $link.Text
            Kind = $kind.Kind; KindLabel = $kind.KindLabel; Architecture = $kind.Architecture; Version = $linkVersion
            ProductMatch = $productMatch; VersionMatch = $versionMatch; Score = $score; Recommended = $false
            Reasons = @($reasons); Blockers = @($blockers); OfficialPageUrl = $official; HrefRule = $rule; AllowedHosts = ($allowed -join ';')
            LinkVersion = $linkVersion; VersionChecked = ($versionMatch -eq 'Same'); RuleWarning = $warning
            RulePinned = ($linkVersion.Length -gt 0 -and $link.Href.IndexOf($linkVersion) -lt 0)
        }
    }
    $candidates = @($candidates | Sort-Object { - $_.Score })
    foreach ($candidate in $candidates) { $candidate.Recommended = ($candidate.Blockers.Count -eq 0 -and -not (Get-SearchFileKind $candidate.FileName).Installer) }
    $summary.Candidates = @($candidates)
    if ($candidates.Count -eq 0) { $summary.Reason = '공식 다운로드 페이지에서 프로그램 파일 링크를 찾지 못했습니다.'; return $summary }
    $summary.FileSearch = 'Found'
    $top = $candidates[0]
    $summary.OtherFiles = @($candidates | Select-Object -Skip 1 | ForEach-Object { $_.FileName })
    $clear = $top.Recommended -and ($candidates.Count -eq 1 -or $candidates[1].Score -lt $top.Score)
    if (-not $clear) {
        $summary.Decision = 'Choose'
        $summary.Reason = '공식 페이지에 받을 만한 파일이 여럿이거나 휴대용 파일이 없어 자동으로 고르지 않았습니다.'
        return $summary
    }
    $summary.Decision = 'Auto'
    $summary.DownloadUrl = $top.Url; $summary.FileName = $top.FileName; $summary.FileKind = $top.KindLabel
    $summary.LinkVersion = $top.LinkVersion; $summary.VersionChecked = $top.VersionChecked; $summary.AllowedHosts = $top.AllowedHosts
    $summary.IsPortable = (@('Portable', 'Archive') -contains $top.Kind)
    $summary.Reason = ($top.Reasons -join ' · ')
    $summary.Fields.FileHorseOfficialHrefRegex = $top.HrefRule
    $summary.Fields.FileHorseOfficialAllowedHosts = $top.AllowedHosts
    $summary.Complete = ($versionRule.Length -gt 0 -and -not $top.RulePinned)
    if ($top.RuleWarning) { $summary.Warnings += $top.RuleWarning }
    return $summary
}

$script:EngineActions['aggregatorAutoConfig'] = {
    param($Request)
    $provider = [string](Get-EngineValue $Request.Data 'Provider' 'FileHorse')
    if ($provider -ne 'FileHorse') { Stop-EngineAction -Message ('자동 설정을 지원하지 않는 출처입니다: ' + $provider) }
    $summary = Get-SearchAggregatorAutoConfig -PageUrl ([string](Get-EngineValue $Request.Data 'PageUrl' '')) -Name ([string](Get-EngineValue $Request.Data 'Name' ''))
    New-EngineResponse -Message 'FileHorse 자동 설정 (저장 안 함)' -Data ([ordered]@{ AutoConfig = $summary })
}

$script:EngineActions['prepareCandidate'] = {
    param($Request)
    $candidate = Get-EngineValue $Request.Data 'Candidate'
    $provider = [string](Get-EngineValue $candidate 'Provider' '')
    $name = ([string](Get-EngineValue $candidate 'Name' '')).Trim()
    $id = ([string](Get-EngineValue $candidate 'Id' '')).Trim()
    $app = [ordered]@{ Name = $name; SourceType = $provider }
    $data = [ordered]@{ App = $app }
    switch ($provider) {
        'GitHub' {
            $repo = Get-EngineGitHubRepo ([string](Get-EngineValue $candidate 'Repo' $id))
            if ($repo.Length -eq 0) { Stop-EngineAction -Message ('GitHub 저장소를 알 수 없습니다: ' + $id) }
            try { $release = Get-SearchGitHubRelease -Repo $repo -IncludePreRelease $false }
            catch { Stop-EngineAction -Message (Get-SearchErrorText $_) }
            $app.Repo = $repo
            $wildcard = Get-SearchAssetWildcard -Assets $release.assets -Version (Get-EngineTagVersion $release.tag_name)
            if ($wildcard) { $app.AssetRegex = $wildcard; $app.AssetPatternMode = 'Wildcard' }
        }
        'WinGet' {
            $packageId = [string](Get-EngineValue $candidate 'WinGetPackageId' $id)
            $manifest = [string](Get-EngineValue $candidate 'ManifestPath' '')
            if ($manifest.Length -eq 0) {
                $package = (Get-SearchWinGetPackages)[$packageId]
                if ($null -eq $package) { Stop-EngineAction -Message ('WinGet 패키지를 찾을 수 없습니다: ' + $packageId) }
                $manifest = $package.Folder + '/' + (Get-SearchWinGetLatest $package)
            }
            try { $installers = (Invoke-EngineSourceRequest -Url ('https://raw.githubusercontent.com/microsoft/winget-pkgs/master/' + $manifest + '/' + $packageId + '.installer.yaml') -What ('WinGet ' + $packageId + ' 설치 정보')).Text }
            catch { Stop-EngineAction -Message (Get-SearchErrorText $_) }
            if ($installers -notmatch '(?m)InstallerUrl:\s*\S') { Stop-EngineAction -Message ('WinGet ' + $packageId + ' manifest에 받을 파일이 없습니다.') }
            $app.WinGetPackageId = $packageId
        }
        'Scoop' {
            $bucket = [string](Get-EngineValue $candidate 'ScoopBucket' 'main')
            $repo = [string](Get-EngineValue $candidate 'ScoopBucketRepo' $script:SearchScoopBuckets[$bucket])
            $manifest = [string](Get-EngineValue $candidate 'ScoopManifest' $id.Split('/')[-1])
            try { $json = Invoke-EngineSourceJson -Url ('https://raw.githubusercontent.com/' + $repo + '/master/bucket/' + [Uri]::EscapeDataString($manifest) + '.json') -What ('Scoop ' + $bucket + '/' + $manifest + ' manifest') }
            catch { Stop-EngineAction -Message (Get-SearchErrorText $_) }
            if (-not $json.version) { Stop-EngineAction -Message ('Scoop manifest에 버전이 없습니다: ' + $manifest) }
            $app.ScoopBucket = $bucket; $app.ScoopBucketRepo = $repo; $app.ScoopManifest = $manifest
        }
        'PortableApps' {
            $folder = [string](Get-EngineValue $candidate 'PortableAppsFolder' $id)
            try { $info = Get-SearchPortableAppsFolder $folder }
            catch { Stop-EngineAction -Message (Get-SearchErrorText $_) }
            if ($info.Prefix -eq '') { Stop-EngineAction -Message ('PortableApps 폴더에 패키지가 없습니다: ' + $folder) }
            $app.PortableAppsFolder = $folder; $app.PortableAppsFilePrefix = $info.Prefix; $app.InstallMode = 'Auto'; $app.MoveDirUp = $true
            $data.PortableApps = [ordered]@{
                FileName = $info.FileName; Version = $info.Version; OnlineFileName = $info.OnlineFileName; OnlineVersion = $info.OnlineVersion
                OnlineOnly = [bool]$info.OnlineOnly; OnlineNewer = [bool]$info.OnlineNewer }
        }
        'SourceForge' {
            try { $summary = Get-SearchSourceForgeAutoConfig -Project ([string](Get-EngineValue $candidate 'SourceForgeProject' $id)) -Name $name }
            catch { Stop-EngineAction -Message (Get-SearchErrorText $_) }
            foreach ($key in @($summary.Fields.Keys)) { $app[$key] = $summary.Fields[$key] }
            $data.AutoConfig = $summary
        }
        'FileHorse' {
            try { $summary = Get-SearchAggregatorAutoConfig -PageUrl ([string](Get-EngineValue $candidate 'FileHorsePageUrl' (Get-EngineValue $candidate 'SourceUrl' ''))) -Name $name }
            catch { Stop-EngineAction -Message (Get-SearchErrorText $_) }
            foreach ($key in @($summary.Fields.Keys)) { $app[$key] = $summary.Fields[$key] }
            $data.AutoConfig = $summary
        }
        'Chocolatey' {
            try { $analysis = Get-SearchChocolateyAnalysis ([string](Get-EngineValue $candidate 'ChocolateyPackageId' $id)) }
            catch { Stop-EngineAction -Message (Get-SearchErrorText $_) }
            if (@('Unsupported', 'NoPayload') -contains $analysis.Status) {
                return New-EngineResponse -Success $false -Message ('Chocolatey 패키지 ' + $analysis.PackageId + '은(는) 쓸 수 없습니다: ' + $analysis.Message) `
                    -Data ([ordered]@{ ErrorCode = 'CHOCOLATEY_UNSUPPORTED'; Chocolatey = $analysis })
            }
            $app.ChocolateyPackageId = $analysis.PackageId
            if ($analysis.ChosenPath) {
                $app.ChocolateyPayloadPath = $analysis.ChosenPath
                $app.ChocolateyPayloadMode = (@($analysis.Candidates | Where-Object { $_.Path -eq $analysis.ChosenPath })[0]).InstallMode
            }
            $app.InstallMode = 'Auto'
            $data.Chocolatey = $analysis
        }
        default { Stop-EngineAction -Message ('알 수 없는 검색 출처입니다: ' + $provider) }
    }
    if ($app.Name.Length -eq 0) { $app.Name = $id }
    # As newManualApp drafts a new entry: the default folder, and the clean-install default of the settings.
    $config = Read-EngineConfig
    $app.InstallPath = [string](Get-RecordDefaultPath $config $app.Name)
    $app.CleanInstall = ((Get-RecordText (Get-EngineValue $config 'Settings') 'NewProgramCleanInstall') -eq '1')
    New-EngineResponse -Message '설정 준비 완료 (저장 안 함)' -Data $data
}
# endregion

# region Website helper
# The Website setup helper: websiteHelperAnalyze (the vendor page's download links and version statements,
# ranked, with the causes when nothing fits), websiteHelperVersionPage (statements of a separate version
# page), websiteHelperPhraseRule (a pasted version phrase as a rule) and websiteHelperPreview ("시험": the
# rule built from the choices, tested against the page and the file). Nothing is saved. The rules are the
# ones the check applies (Read-EngineWebsite, Test-EngineWebsiteLink), built as WebsiteSelectorBuilder
# builds them: the file name with its version as (?<version>...), or the escaped whole address.

$script:EngineHelperVersionGroup = '(?<version>[0-9]+(?:\.[0-9]+)+)'
$script:EngineHelperPortals = @('filehorse.com', 'softonic.com', 'uptodown.com', 'softpedia.com', 'majorgeeks.com', 'filehippo.com', 'download.cnet.com', 'malavida.com')
$script:EngineHelperDate = '(?<![0-9])(?:(?:19|20)[0-9]{2}[-./][0-9]{1,2}[-./][0-9]{1,2}|[0-9]{1,2}[-./][0-9]{1,2}[-./](?:19|20)[0-9]{2})(?![0-9])'

function New-EngineHelperStats {
    return @{ Requests = 0; Bytes = [long]0; Watch = [System.Diagnostics.Stopwatch]::StartNew() }
}

function Get-EngineHelperInline {
    # An HTML fragment as one line of text.
    param([string]$Html)
    $text = [System.Net.WebUtility]::HtmlDecode([regex]::Replace($Html, '(?s)<[^>]*>', ' '))
    return [regex]::Replace($text, '[\s\u00A0]+', ' ').Trim()
}

function Get-EngineHelperTextVersion {
    # The first version-like number of a text: dotted, not a date, not a size, not part of a word or file name.
    param([string]$Text)
    foreach ($match in [regex]::Matches($Text, '(?<![0-9A-Za-z_.\-])[vV]?(?<v>[0-9]+(?:\.[0-9]+)+)(?![0-9A-Za-z_\-]|\.[0-9A-Za-z])')) {
        if ($match.Groups['v'].Value -match ('^' + $script:EngineHelperDate + '$')) { continue }
        if ($Text.Substring($match.Index + $match.Length) -match '^\s*(?:[KMGT]i?B|bytes?|%)\b') { continue }
        return $match.Groups['v'].Value
    }
    return ''
}

function Read-EngineHelperPage {
    # A page as the helper reads it. An http address is tried over https first; an address whose site
    # has no HTTPS is read over http with a notice. Ok=$false leaves the reason in Error.
    param([string]$Url, $Stats)
    $page = [ordered]@{ Ok = $false; Url = $Url; Html = ''; Text = ''; Title = ''; IsFile = $false; Error = ''; HttpNotice = ''; HttpsCheck = '' }
    $uri = $null
    if (-not [Uri]::TryCreate($Url, [UriKind]::Absolute, [ref]$uri) -or ($uri.Scheme -ne 'http' -and $uri.Scheme -ne 'https')) {
        Stop-EngineAction -Message ('페이지 주소는 https:// 또는 http://로 시작해야 합니다: ' + $Url)
    }
    if (Test-EngineInternalHost $uri.Host) { Stop-EngineAction -Message ('IP 주소나 내부 주소는 읽지 않습니다: ' + $uri.Host) }
    Write-EngineProgress -Status '페이지 읽는 중' -Detail $Url
    $tries = @()
    foreach ($scheme in @('https', 'http')) {
        $builder = New-Object UriBuilder($uri)
        $builder.Scheme = $scheme; $builder.Port = -1
        $tries += $builder.Uri.AbsoluteUri
    }
    $response = $null
    for ($i = 0; $i -lt 2 -and $null -eq $response; $i++) {
        Assert-EngineNotCancelled
        $Stats.Requests++
        try { $response = Invoke-EngineWebRequest -Uri $tries[$i] -TimeoutSec 30 } catch { $response = $null }
        if ($null -ne $response) {
            $Stats.Requests += $response.Hops.Count - 1
            if ($null -ne $response.Bytes) { $Stats.Bytes += $response.Bytes.Length }
            if ($i -eq 1) {
                $page.HttpNotice = 'HTTPS 사이트가 없어 HTTP로 읽었습니다 · 파일도 암호화되지 않은 연결로 받습니다.'
                $page.HttpsCheck = 'HTTPS로 연결하지 못해 HTTP 주소를 씁니다.'
            }
            elseif ($uri.Scheme -eq 'http') { $page.HttpsCheck = 'HTTPS 주소로 바꿔 읽었습니다.' }
        }
    }
    if ($null -eq $response) { $page.Error = '서버에 연결하지 못했습니다 (' + $uri.Host + ').'; return $page }
    $page.Url = [string]$response.Url
    $code = [int]$response.StatusCode
    if ($code -lt 200 -or $code -gt 299) { $page.Error = ('HTTP ' + $code + ' ' + (Get-EngineHttpReason $code)).Trim(); return $page }
    $page.Ok = $true
    if ([string]$response.Headers['Content-Disposition'] -match '(?i)attachment' -or [string]$response.ContentType -notmatch '(?i)html|xml|^text/|^$') {
        $page.IsFile = $true
        return $page
    }
    $page.Html = [string]$response.Text
    $page.Text = ConvertTo-EnginePageText $page.Html
    $title = [regex]::Match($page.Html, '(?is)<title[^>]*>(.*?)</title\s*>')
    if ($title.Success) { $page.Title = Get-EngineHelperInline $title.Groups[1].Value }
    return $page
}

function Get-EngineHelperLinkPlaces {
    # Where each link sits, by resolved address (the first place wins): Row = the text of its table row,
    # list item or paragraph without the link text; Heading = the nearest heading above it.
    param([string]$Html, [string]$BaseUrl)
    $places = @{}
    $base = [Uri]$BaseUrl
    $headings = @([regex]::Matches($Html, '(?is)<h[1-6]\b[^>]*>(.*?)</h[1-6]\s*>'))
    foreach ($match in [regex]::Matches($Html, '(?is)<a\b[^>]*?\bhref\s*=\s*(?:"([^"]*)"|''([^'']*)''|([^\s>]+))[^>]*>.*?</a\s*>')) {
        $raw = [System.Net.WebUtility]::HtmlDecode($match.Groups[1].Value + $match.Groups[2].Value + $match.Groups[3].Value).Trim()
        $uri = $null
        if (-not [Uri]::TryCreate($base, $raw, [ref]$uri) -or $places.ContainsKey($uri.AbsoluteUri)) { continue }
        $before = $Html.Substring(0, $match.Index)
        $row = ''
        $open = [regex]::Match($before, '<(tr|li|p|dd)\b', 'IgnoreCase, RightToLeft')
        if ($open.Success -and $before.Substring($open.Index) -notmatch ('(?i)</' + $open.Groups[1].Value + '\s*>')) {
            $close = [regex]::Match($Html.Substring($match.Index), '(?i)</' + $open.Groups[1].Value + '\s*>')
            if ($close.Success) {
                $row = Get-EngineHelperInline ($Html.Substring($open.Index, $match.Index - $open.Index) + ' ' + $Html.Substring($match.Index + $match.Length, $close.Index - $match.Length))
            }
        }
        $heading = ''
        foreach ($h in $headings) { if ($h.Index -lt $match.Index) { $heading = Get-EngineHelperInline $h.Groups[1].Value } }
        $places[$uri.AbsoluteUri] = @{ Row = $row; Heading = $heading }
    }
    return $places
}

function Get-EngineHelperHostSite {
    # The last two labels of a host: www.alpha-soft.example and dl.alpha-soft.example are one site.
    param([string]$HostName)
    $parts = @($HostName.ToLowerInvariant().Split('.'))
    if ($parts.Count -le 2) { return $HostName.ToLowerInvariant() }
    return ($parts[($parts.Count - 2)..($parts.Count - 1)] -join '.')
}

function Get-EngineHelperNameWord {
    # The program name without spaces and punctuation, lower case, for matching file names and texts.
    param([string]$Name)
    return [regex]::Replace($Name.ToLowerInvariant(), '[^\p{L}\p{N}]', '')
}

function New-EngineHelperCandidate {
    # One link as a helper row (WebsiteHelperCandidate): file kind, format, architecture, channel, role,
    # origin, version and its source, blockers. Ranking (Older, Score, Recommended) comes later.
    param($Link, $Page, $Place, [string]$Name)
    $file = [string]$Link.FileName
    $lower = $file.ToLowerInvariant()
    $words = ($lower + ' ' + ([string]$Link.Text).ToLowerInvariant())
    $pageUri = [Uri]$Page.Url
    $row = [ordered]@{
        Index = 0; Href = $Link.Href; Host = $Link.Host; Text = $Link.Text; FileName = $file; FileNameSource = $Link.FileNameSource
        Kind = ''; KindLabel = ''; Format = ''; Architecture = ''; Channel = 'Stable'; Role = 'Main'; Variant = ''; Origin = 'Page'
        Version = ''; VersionSource = 'None'; FileVersion = ''; VersionContext = ''; Blockers = @(); Conflicts = @(); VersionNotes = @()
        Older = $false; Recommended = $false; Score = 0; FileStatus = ''; LeadsToPage = $false; Via = ''; ProductMatch = ''; Checked = ''
        PositionCount = 1; SavedRule = ''
    }
    $m = [regex]::Match($lower, '\.(zip|7z|rar|exe|msi|msix|appx|dmg|pkg|deb|rpm|apk|appimage|tar\.gz|tar\.xz|tgz)$')
    if ($m.Success) { $row.Format = $m.Groups[1].Value.ToUpperInvariant() }
    if ($lower.EndsWith('.paf.exe')) { $row.Kind = 'Paf'; $row.KindLabel = 'PortableApps 설치 패키지' }
    elseif ($row.Format -eq 'MSI') { $row.Kind = 'Msi'; $row.KindLabel = 'MSI 설치판' }
    elseif ($row.Format -eq 'EXE' -and $lower -match 'setup|install') { $row.Kind = 'Installer'; $row.KindLabel = '설치판' }
    elseif ($row.Format -eq 'EXE' -or ($row.Format.Length -gt 0 -and $lower -match 'portable')) { $row.Kind = 'Portable'; $row.KindLabel = '휴대용' }
    elseif ($row.Format.Length -gt 0) { $row.Kind = 'Archive'; $row.KindLabel = '압축 파일' }
    elseif ($file.Length -eq 0) { $row.KindLabel = '파일 이름을 알 수 없음' }
    if ($words -match '(?<![a-z])(x64|win64|amd64|x86[-_]64|64-?bit)(?![a-z])') { $row.Architecture = 'x64' }
    elseif ($words -match '(?<![a-z])(arm64|aarch64)(?![a-z])') { $row.Architecture = 'Arm64' }
    elseif ($words -match '(?<![a-z])(x86|win32|32-?bit|i[3-6]86)(?![a-z])') { $row.Architecture = 'x86' }
    $channel = [regex]::Match($words, '(?<![a-z])(beta|alpha|rc|nightly|canary|preview)(?=[^a-z]|$)')
    if ($channel.Success) {
        $row.Channel = @{ beta = 'Beta'; alpha = 'Alpha'; rc = 'RC'; nightly = 'Nightly'; canary = 'Canary'; preview = 'Preview' }[$channel.Groups[1].Value]
    }
    if ($lower -match '\.(sha1|sha256|sha512|md5)$|checksum') { $row.Role = 'Hash' }
    elseif ($lower -match '\.(sig|asc)$') { $row.Role = 'Signature' }
    elseif ($lower -match '(?<![a-z])(src|source)(?![a-z])') { $row.Role = 'Source' }
    elseif ($words -match '(?<![a-z])(mac|macos|osx|linux|android)(?![a-z])' -or @('DMG', 'PKG', 'DEB', 'RPM', 'APK', 'APPIMAGE', 'TAR.GZ', 'TAR.XZ', 'TGZ') -contains $row.Format) { $row.Role = 'OtherPlatform' }
    elseif ($lower -match 'debug|symbols|\.pdb') { $row.Role = 'Debug' }
    elseif ($lower -match '(?<![a-z])(lang|language|translation)') { $row.Role = 'Language' }
    $hostName = [string]$Link.Host
    if ($hostName -match '^(ads?|adserver|track|click)\.' -or $hostName -match 'doubleclick|adnet|adservice') { $row.Origin = 'Ad' }
    elseif (@($script:EngineHelperPortals | Where-Object { $hostName -eq $_ -or $hostName.EndsWith('.' + $_) }).Count -gt 0) { $row.Origin = 'ThirdParty' }
    elseif ($hostName -ne $pageUri.Host.ToLowerInvariant()) {
        if ((Get-EngineHelperHostSite $hostName) -eq (Get-EngineHelperHostSite $pageUri.Host)) { $row.Origin = 'SameSite' } else { $row.Origin = 'OtherSite' }
    }
    if ($file.Length -eq 0 -and @('Page', 'SameSite') -contains $row.Origin -and $Link.Href -ne $Page.Url -and
        ($Link.Href + ' ' + $Link.Text) -match '(?i)download|다운로드|/get/|/dl/') {
        $row.LeadsToPage = $true; $row.KindLabel = '중간 페이지'
    }
    $nameWord = Get-EngineHelperNameWord $Name
    if ($nameWord.Length -gt 0 -and ($file.Length -gt 0 -or $row.LeadsToPage)) {
        if ((Get-EngineHelperNameWord ($file + ' ' + $Link.Text)).Contains($nameWord)) { $row.ProductMatch = 'Name' } else { $row.ProductMatch = 'None' }
    }
    $row.FileVersion = Get-EngineFileNameVersion $file
    $sources = @(@('FileName', $row.FileVersion), @('Own', (Get-EngineHelperTextVersion ([string]$Link.Text))))
    if ($null -ne $Place) { $sources += , @('Row', (Get-EngineHelperTextVersion $Place.Row)); $sources += , @('Heading', (Get-EngineHelperTextVersion $Place.Heading)) }
    $sources += , @('Title', (Get-EngineHelperTextVersion $Page.Title))
    foreach ($source in $sources) {
        if ($source[1].Length -gt 0) { $row.Version = $source[1]; $row.VersionSource = $source[0]; break }
    }
    if ($null -ne $Place) { $row.VersionContext = $Place.Row }
    $blockers = New-Object System.Collections.Generic.List[string]
    if ($row.Origin -eq 'Ad') { $blockers.Add('광고 링크입니다 · 받을 파일로 쓰지 않습니다.') }
    if ($row.Origin -eq 'ThirdParty') { $blockers.Add('다운로드 포털 링크입니다 · 제작사가 배포하는 파일이 아닙니다.') }
    if ($pageUri.Scheme -eq 'https' -and $Link.Href.StartsWith('http:')) { $blockers.Add('HTTPS가 아닌 링크입니다 · 암호화되지 않은 연결로는 받지 않습니다.') }
    if ($Link.RejectReason -ne '' -and $Link.RejectReason -ne '허용 호스트가 아님') { $blockers.Add($Link.RejectReason) }
    $row.Blockers = @($blockers.ToArray())
    return $row
}

function Set-EngineHelperRanking {
    # Older (below the newest stable program file), Score and one Recommended row: a stable program file of
    # this site, portable first (installers first for the Installer purpose), newest, x64.
    param([object[]]$Rows, [string]$Purpose)
    $newest = ''
    foreach ($row in $Rows) {
        if ($row.Format.Length -gt 0 -and $row.Role -eq 'Main' -and $row.Channel -eq 'Stable' -and $row.Version.Length -gt 0) {
            $order = Compare-EngineVersion $row.Version $newest
            if ($newest.Length -eq 0 -or ($null -ne $order -and $order -gt 0)) { $newest = $row.Version }
        }
    }
    $best = $null
    foreach ($row in $Rows) {
        if ($newest.Length -gt 0 -and $row.Version.Length -gt 0 -and $row.Format.Length -gt 0) {
            $order = Compare-EngineVersion $row.Version $newest
            $row.Older = ($null -ne $order -and $order -lt 0)
        }
        $kinds = @{ Portable = 40; Archive = 30; Installer = 15; Msi = 10; Paf = 5 }
        if ($Purpose -eq 'Installer') { $kinds = @{ Installer = 40; Msi = 35; Portable = 15; Archive = 15; Paf = 5 } }
        $score = 0
        if ($kinds.ContainsKey($row.Kind)) { $score += $kinds[$row.Kind] }
        if ($row.Architecture -eq 'x64') { $score += 5 } elseif ($row.Architecture -eq '') { $score += 3 } elseif ($row.Architecture -eq 'x86') { $score += 1 }
        if ($row.Channel -ne 'Stable') { $score -= 30 }
        if ($row.Role -ne 'Main') { $score -= 50 }
        if ($row.Older) { $score -= 25 }
        if ($row.ProductMatch -eq 'None') { $score -= 20 }
        if ($row.Origin -eq 'OtherSite') { $score -= 10 }
        if ($row.Blockers.Count -gt 0) { $score -= 100 }
        $row.Score = [int]$score
        $eligible = $row.Format.Length -gt 0 -and $row.Role -eq 'Main' -and $row.Channel -eq 'Stable' -and -not $row.Older -and $row.Blockers.Count -eq 0
        if ($eligible -and ($null -eq $best -or $row.Score -gt $best.Score)) { $best = $row }
    }
    if ($null -ne $best) { $best.Recommended = $true }
}

function Get-EngineHelperRows {
    # A page's links as ranked helper rows; with -Follow, a page without file links is followed to its
    # download pages (same site, at most two), whose rows carry Via = the link that led there.
    param($Page, [string]$Name, [string]$Purpose, [string]$ExtraHosts, $Stats, [switch]$Follow)
    $found = [ordered]@{ Rows = (New-Object System.Collections.Generic.List[object]); Links = @{}; Followed = (New-Object System.Collections.Generic.List[object]); Pages = @{} }
    $queue = New-Object System.Collections.Generic.List[object]
    $queue.Add(@{ Page = $Page; Via = '' })
    for ($q = 0; $q -lt $queue.Count; $q++) {
        $current = $queue[$q].Page
        $found.Pages[$current.Url] = $current
        $allowed = Get-EngineAllowedHosts $current.Url $ExtraHosts
        $links = Get-EnginePageLinks -Html $current.Html -BaseUrl $current.Url -AllowedHosts $allowed
        $places = Get-EngineHelperLinkPlaces $current.Html $current.Url
        $rows = @(foreach ($link in $links) {
            $row = New-EngineHelperCandidate -Link $link -Page $current -Place $places[$link.Href] -Name $Name
            $row.Via = [string]$queue[$q].Via
            $found.Links[$row.Via + '|' + $link.Href] = $link
            $row
        })
        foreach ($row in $rows) { $found.Rows.Add($row) }
        if ($q -gt 0 -or -not $Follow -or @($rows | Where-Object { $_.Format.Length -gt 0 -and $_.Role -eq 'Main' }).Count -gt 0) { continue }
        foreach ($row in @($rows | Where-Object { $_.LeadsToPage } | Select-Object -First 2)) {
            $next = Read-EngineHelperPage -Url $row.Href -Stats $Stats
            if ($next.Ok -and -not $next.IsFile) {
                $queue.Add(@{ Page = $next; Via = $row.Href })
                $found.Followed.Add([ordered]@{ To = $next.Url; Why = '다운로드 링크 "' + $row.Text + '"' })
            }
        }
    }
    $index = 0
    foreach ($row in $found.Rows) { $row.Index = $index; $index++ }
    Set-EngineHelperRanking -Rows $found.Rows.ToArray() -Purpose $Purpose
    return $found
}

function ConvertTo-EngineHelperRulePart {
    # Words of a page text as a rule part: escaped, spaces as \s+, other numbers (dates too) as any number.
    param([string]$Text)
    $parts = @(foreach ($word in [regex]::Split($Text.Trim(), '\s+')) {
        if ($word.Length -eq 0) { continue }
        [regex]::Replace([regex]::Escape($word), '[0-9]+', '[0-9]+')
    })
    return ($parts -join '\s+')
}

function Get-EngineHelperFirstVersion {
    # The rule's version on a text as the check reads it: the first match, or with a range the newest
    # match inside it. Returns Version, Index (of the version in the text), Evidence (the matched text), Error.
    param([string]$Rule, [string]$Text, [string]$Range = '')
    $read = @{ Version = ''; Index = -1; Start = -1; Evidence = ''; Error = '' }
    try { $regex = New-Object System.Text.RegularExpressions.Regex($Rule, 'IgnoreCase, CultureInvariant') }
    catch { $read.Error = '버전 찾기 규칙이 올바른 정규식이 아닙니다: ' + $_.Exception.Message; return $read }
    if ($regex.GetGroupNames() -notcontains 'version') { $read.Error = '버전 찾기 규칙에 (?<version>...) 부분이 필요합니다.'; return $read }
    foreach ($match in $regex.Matches($Text)) {
        $value = $match.Groups['version'].Value.Trim()
        if ($value.Length -eq 0) { continue }
        if ($Range.Length -gt 0 -and -not (Test-EngineVersionRange $value $Range)) { continue }
        if ($read.Version.Length -gt 0) {
            $order = Compare-EngineVersion $value $read.Version
            if ($Range.Length -eq 0 -or $null -eq $order -or $order -le 0) { continue }
        }
        $read.Version = $value; $read.Index = $match.Groups['version'].Index; $read.Start = $match.Index; $read.Evidence = $match.Value.Trim()
        if ($Range.Length -eq 0) { break }
    }
    if ($read.Version.Length -eq 0) { $read.Error = '버전 찾기 규칙에 맞는 버전을 페이지에서 찾지 못했습니다.' }
    return $read
}

function Get-EngineHelperAnchoredRule {
    # A rule that reads the version at $At of $Text: the words before it on its line (fewest first, two at
    # least when there are two) and the version group; '' when no such rule reads that place first.
    param([string]$Text, [int]$At, [string]$Tail = '')
    $lineStart = $Text.LastIndexOf("`n", [Math]::Max(0, $At - 1)) + 1
    if ($At -eq 0) { $lineStart = 0 }
    $before = $Text.Substring($lineStart, $At - $lineStart)
    $before = [regex]::Replace($before, '[vV]$', '')
    $words = @([regex]::Matches($before, '\S+') | ForEach-Object { $_.Value })
    for ($k = [Math]::Min(2, $words.Count); $k -le [Math]::Min(6, $words.Count); $k++) {
        if ($k -eq 0) { continue }
        $part = ConvertTo-EngineHelperRulePart (($words[($words.Count - $k)..($words.Count - 1)]) -join ' ')
        if ($part -notmatch '[A-Za-z\p{L}]') { continue }
        $rule = $part + '\s*v?' + $script:EngineHelperVersionGroup + $Tail
        if ((Get-EngineHelperFirstVersion $rule $Text).Index -eq $At) { return $rule }
    }
    return ''
}

function Find-EngineHelperStatements {
    # A page text's version statements (websiteHelperVersionPage Candidates), each with a rule that reads
    # the same statement again when only its number changes. Dates, sizes and numbers inside file names
    # are not statements; pre-release numbers count only for the asked Channel.
    param([string]$Text, [string]$Name, [string]$Channel = '')
    $list = New-Object System.Collections.Generic.List[object]
    $nameWord = Get-EngineHelperNameWord $Name
    $offset = 0
    foreach ($line in $Text.Split("`n")) {
        $pattern = '(?<![0-9A-Za-z_.\-])[vV]?(?<v>[0-9]+(?:\.[0-9]+)+)(?<pre>[-. ]?(?:beta|alpha|rc|preview|dev)[-.]?[0-9]*)?(?![0-9A-Za-z_\-]|\.[0-9A-Za-z])'
        foreach ($match in [regex]::Matches($line, $pattern, 'IgnoreCase')) {
            $version = $match.Groups['v'].Value
            if ($version -match ('^' + $script:EngineHelperDate + '$')) { continue }
            if ($line.Substring($match.Index + $match.Length) -match '^\s*(?:[KMGT]i?B|bytes?|%)\b') { continue }
            $pre = $match.Groups['pre'].Success -and $match.Groups['pre'].Value.Length -gt 0
            if ($Channel.Length -eq 0 -and $pre) { continue }
            if ($Channel.Length -gt 0 -and -not $pre -and $line -notmatch ('(?i)' + [regex]::Escape($Channel))) { continue }
            $before = $line.Substring(0, $match.Index)
            $source = ''
            if ($before -match '(?i)(version|버전|ver\.?)\s*[:\-]?\s*$') { $source = 'Label' }
            elseif ($nameWord.Length -gt 0 -and (Get-EngineHelperNameWord $before).Contains($nameWord)) {
                if ($line -match '(?i)releas|출시') { $source = 'Release' } else { $source = 'Mention' }
            }
            elseif ($line -match $script:EngineHelperDate) { $source = 'Dated' }
            elseif ($line -match '(?i)releas|출시') { $source = 'Release' }
            if ($source.Length -eq 0) { continue }
            $at = $offset + $match.Groups['v'].Index
            $tail = ''
            if ($pre) { $tail = '[-. ]?' + [regex]::Escape($match.Groups['pre'].Value.Trim('-. ').TrimEnd('0123456789'.ToCharArray())) + '[-.]?[0-9]*' }
            $rule = Get-EngineHelperAnchoredRule -Text $Text -At $at -Tail $tail
            $other = [regex]::Match($line, '(?i)\b(mac ?os|os ?x|linux|android|ios)\b')
            $list.Add([ordered]@{
                Version = $version; Source = $source; Text = $line; Rule = $rule; Ready = ($rule.Length -gt 0); Legacy = $false; Why = ''
                Os = $(if ($other.Success) { $other.Value } else { '' }); OtherSystem = $other.Success
            })
        }
        $offset += $line.Length + 1
    }
    $newest = ''
    foreach ($item in $list) {
        if ($item.OtherSystem) { continue }
        $order = Compare-EngineVersion $item.Version $newest
        if ($newest.Length -eq 0 -or ($null -ne $order -and $order -gt 0)) { $newest = $item.Version }
    }
    foreach ($item in $list) {
        $order = Compare-EngineVersion $item.Version $newest
        if (-not $item.OtherSystem -and $null -ne $order -and $order -lt 0) {
            $item.Legacy = $true; $item.Ready = $false; $item.Why = '같은 페이지에 더 높은 버전 ' + $newest + '이(가) 있음'
        }
    }
    return , $list.ToArray()
}

function New-EngineHelperVersionPage {
    # The VersionPage object (§3.13) of a page that was read: statements and the recommended one (-1 when
    # none is usable).
    param($Page, [string]$RequestedUrl, [string]$Name, [string]$Channel, $Stats)
    $statements = @()
    $issues = New-Object System.Collections.Generic.List[string]
    if (-not $Page.Ok) { $issues.Add('페이지를 읽지 못했습니다: ' + $Page.Error) }
    elseif ($Page.IsFile) { $issues.Add('페이지가 아니라 파일 주소입니다.') }
    else { $statements = Find-EngineHelperStatements -Text $Page.Text -Name $Name -Channel $Channel }
    $rank = @{ Label = 4; Release = 3; Mention = 2; Dated = 1 }
    $recommended = -1
    for ($i = 0; $i -lt $statements.Count; $i++) {
        $item = $statements[$i]
        if (-not $item.Ready -or $item.Legacy -or $item.OtherSystem) { continue }
        if ($recommended -lt 0 -or $rank[$item.Source] -gt $rank[$statements[$recommended].Source]) { $recommended = $i }
    }
    $notes = New-Object System.Collections.Generic.List[string]
    if ($Page.Ok -and $statements.Count -eq 0) { $issues.Add('이 페이지에서 버전 문구를 찾지 못했습니다 (날짜는 버전으로 쓰지 않음).') }
    elseif ($statements.Count -gt 0 -and $recommended -lt 0) { $notes.Add('규칙으로 다시 읽을 수 있는 현재 버전 문구가 없어 자동으로 고르지 않았습니다.') }
    $url = $RequestedUrl
    if ($Page.Ok) { $url = $Page.Url }
    return [ordered]@{
        VersionPageUrl = $url; EffectiveUrl = $url; Recommended = [int]$recommended; Rendered = $false
        ReadSummary = '버전 문구 ' + $statements.Count + '개 · 요청 ' + $Stats.Requests + '회'; PlainText = [string]$Page.Text
        Candidates = @($statements); Issues = @($issues.ToArray()); Notes = @($notes.ToArray())
    }
}

function Get-EngineHelperPhraseNumbers {
    # The numbers of a pasted phrase: Date, Version (dotted) or Number, with their place in the phrase.
    param([string]$Phrase)
    $numbers = New-Object System.Collections.Generic.List[object]
    $taken = New-Object 'System.Collections.Generic.List[int]'
    foreach ($match in [regex]::Matches($Phrase, $script:EngineHelperDate)) {
        $numbers.Add([ordered]@{ Value = $match.Value; Kind = 'Date'; Index = [int]$match.Index; Length = [int]$match.Length; Spaced = $false })
        for ($i = $match.Index; $i -lt $match.Index + $match.Length; $i++) { $taken.Add($i) }
    }
    foreach ($match in [regex]::Matches($Phrase, '(?<![0-9.])[0-9]+(?:\.[0-9]+)*(?![0-9])')) {
        if ($taken.Contains($match.Index)) { continue }
        $kind = 'Number'
        if ($match.Value.Contains('.')) { $kind = 'Version' }
        $numbers.Add([ordered]@{ Value = $match.Value; Kind = $kind; Index = [int]$match.Index; Length = [int]$match.Length; Spaced = $false })
    }
    return , @($numbers.ToArray() | Sort-Object { $_.Index })
}

function New-EngineHelperPhraseRule {
    # websiteHelperPhraseRule's Phrase object: the phrase's version number, its place on the page, a rule
    # that reads that place (other numbers generalised) and the next-version mock.
    param([string]$Text, [string]$Phrase, [string]$Version, [int]$Occurrence)
    $numbers = Get-EngineHelperPhraseNumbers $Phrase
    $result = [ordered]@{
        Ok = $false; State = ''; Phrase = $Phrase; Version = ''; PageVersion = ''; Location = -1; Context = ''; Rule = ''; RuleLabel = ''
        Weak = $false; MockNext = ''; MockRead = ''; Candidates = @($numbers); Locations = @(); Problems = @(); Notes = @()
    }
    $versions = @($numbers | Where-Object { $_.Kind -eq 'Version' })
    if ($versions.Count -eq 0) { $result.State = 'NoVersion'; $result.Problems = @('문구에 버전 숫자(예: 2.5.0)가 없습니다.'); return $result }
    $chosen = @($versions | Where-Object { $_.Value -eq $Version.Trim() }) | Select-Object -First 1
    if ($null -eq $chosen) {
        if ($versions.Count -gt 1) { $result.State = 'NeedsChoice'; return $result }
        $chosen = $versions[0]
    }
    $result.Version = $chosen.Value
    # The literal phrase (spaces free) finds its places; the rule generalises every number.
    $literal = ''; $rule = ''; $label = ''; $at = 0
    foreach ($number in (@($numbers) + @($null))) {
        $end = $Phrase.Length
        if ($null -ne $number) { $end = $number.Index }
        $between = $Phrase.Substring($at, $end - $at)
        $words = [regex]::Replace([regex]::Escape($between.Trim()), '(\\ )+', '\s+')
        if ($between.Trim().Length -gt 0) {
            $gapBefore = ''; $gapAfter = ''
            if ($at -gt 0 -and $between -match '^\s') { $gapBefore = '\s+' } elseif ($at -gt 0) { $gapBefore = '\s*' }
            if ($null -ne $number -and $between -match '\s$') { $gapAfter = '\s+' } elseif ($null -ne $number) { $gapAfter = '\s*' }
            $piece = $gapBefore + $words + $gapAfter
        }
        elseif ($at -gt 0 -and $null -ne $number) { $piece = '\s*' } else { $piece = '' }
        $literal += $piece; $rule += $piece; $label += $between
        if ($null -eq $number) { break }
        if ($number.Index -eq $chosen.Index) {
            $literal += '(?<version>' + [regex]::Escape($number.Value) + ')'; $rule += $script:EngineHelperVersionGroup; $label += '[버전]'
        }
        else {
            $literal += [regex]::Escape($number.Value); $label += '#'
            if ($number.Kind -eq 'Date') { $rule += '[0-9]{1,4}[-./][0-9]{1,2}[-./][0-9]{1,4}' } else { $rule += '[0-9]+(?:\.[0-9]+)*' }
        }
        $at = $number.Index + $number.Length
    }
    $result.RuleLabel = $label.Trim()
    if ($Phrase -match '^[0-9]') { $literal = '(?<![0-9.])' + $literal }
    if ($Phrase -match '[0-9]$') { $literal += '(?![0-9]|\.[0-9])' }
    $places = @([regex]::Matches($Text, $literal, 'IgnoreCase'))
    if ($places.Count -eq 0) {
        $read = Get-EngineHelperFirstVersion $rule $Text
        if ($read.Version.Length -eq 0) {
            $result.State = 'NotFound'
            $result.Problems = @('페이지에서 이 문구를 찾지 못했습니다 · 페이지에 적힌 그대로 붙여 넣었는지 확인하세요.')
            return $result
        }
        $result.PageVersion = $read.Version; $result.Version = $read.Version
        $result.Notes = @('페이지에는 지금 버전 ' + $read.Version + '이(가) 적혀 있습니다 (붙여 넣은 문구의 ' + $chosen.Value + '와 다름).')
        $vAt = $read.Index; $pAt = $read.Start
    }
    else {
        if ($places.Count -gt 1 -and ($Occurrence -lt 0 -or $Occurrence -ge $places.Count)) {
            $result.State = 'NeedsLocation'
            $result.Locations = @(foreach ($place in $places) {
                $from = [Math]::Max(0, $place.Index - 40)
                [ordered]@{ Version = $chosen.Value; Context = $Text.Substring($from, [Math]::Min($Text.Length, $place.Index + $place.Length + 40) - $from).Replace("`n", ' ') }
            })
            return $result
        }
        $pick = 0
        if ($places.Count -gt 1) { $pick = $Occurrence }
        $result.Location = [int]$pick
        $vAt = $places[$pick].Groups['version'].Index; $pAt = $places[$pick].Index
        $result.PageVersion = $chosen.Value
    }
    # The rule must read this place first, and a bare number says too little: words before the phrase on
    # its line are put in front until the rule reads this place first.
    $weak = { param($r) ($r.Replace($script:EngineHelperVersionGroup, '') -replace '\\[sdwSDW]|\[[^\]]*\]|\\.', '' -replace '[^A-Za-z\p{L}]', '').Length -lt 3 }
    if ((Get-EngineHelperFirstVersion $rule $Text).Index -ne $vAt -or (& $weak $rule)) {
        $start = $Text.LastIndexOf("`n", [Math]::Max(0, $pAt - 1)) + 1
        if ($pAt -eq 0) { $start = 0 }
        $words = @([regex]::Matches($Text.Substring($start, $pAt - $start), '\S+') | ForEach-Object { $_.Value })
        $prefixRule = ''
        for ($k = 1; $k -le $words.Count -and $prefixRule.Length -eq 0; $k++) {
            $candidate = (ConvertTo-EngineHelperRulePart (($words[($words.Count - $k)..($words.Count - 1)]) -join ' ')) + '\s*' + $rule
            if ((Get-EngineHelperFirstVersion $candidate $Text).Index -eq $vAt -and -not (& $weak $candidate)) { $prefixRule = $candidate }
        }
        if ($prefixRule.Length -gt 0) {
            $rule = $prefixRule
            $result.Notes = @($result.Notes) + @('문구만으로는 자리가 정해지지 않아 앞의 낱말까지 규칙에 넣었습니다.')
        }
        elseif ((Get-EngineHelperFirstVersion $rule $Text).Index -ne $vAt) {
            $result.State = 'Ambiguous'
            $result.Problems = @('이 문구보다 앞에 같은 모양의 문구가 있어 규칙이 다른 자리를 읽습니다 · 프로그램 이름이 함께 적힌 문구를 넣으세요.')
            return $result
        }
    }
    $lineStart = $Text.LastIndexOf("`n", [Math]::Max(0, $vAt - 1)) + 1
    $lineEnd = $Text.IndexOf("`n", $vAt)
    if ($lineEnd -lt 0) { $lineEnd = $Text.Length }
    $result.Context = $Text.Substring($lineStart, $lineEnd - $lineStart)
    $result.Rule = $rule
    $result.Weak = & $weak $rule
    # Next-version mock: the number bumped, an older copy of the statement and another product mixed in.
    $current = $result.PageVersion
    $next = Get-EngineHelperNextVersion $current
    $mock = 'OtherApp 99.0.1 has been released' + "`n" + $Text.Substring(0, $vAt) + $next + $Text.Substring($vAt + $current.Length) + "`n" + $result.Context.Replace($current, '0.9.1')
    $mockRead = (Get-EngineHelperFirstVersion $rule $mock).Version
    $result.MockNext = $next; $result.MockRead = $mockRead
    if ($mockRead -ne $next) { $result.Problems = @('다음 버전 모의 시험: ' + $next + ' 대신 ' + $mockRead + '을(를) 읽습니다.'); $result.Weak = $true }
    $result.Ok = $true
    $result.State = 'Ok'
    return $result
}

function Get-EngineHelperNextVersion {
    # The version with its last number raised by one: 2.5.0 gives 2.5.1.
    param([string]$Version)
    $parts = @($Version.Split('.'))
    $parts[$parts.Count - 1] = [string]([long]$parts[$parts.Count - 1] + 1)
    return ($parts -join '.')
}

function Get-EngineHelperRange {
    # The helper's version range: the request's VersionRange ("-" = cleared), else the app's.
    param($Data, $App)
    $value = Get-EngineValue $Data 'VersionRange' $null
    if ($null -ne $value) {
        $text = ([string]$value).Trim()
        if ($text -eq '-') { $text = '' }
        return @{ Range = $text; From = 'Choice' }
    }
    $field = Get-EngineText $App 'VersionRange'
    if ($field.Length -gt 0) { return @{ Range = $field; From = 'Field' } }
    return @{ Range = ''; From = '' }
}

function Get-EngineHelperProvider {
    # A GitHub repository or SourceForge project address: Kind and Id, else $null.
    param([string]$Url)
    $uri = [Uri]$Url
    if ($uri.Host -match '^(www\.)?github\.com$') {
        $repo = Get-EngineGitHubRepo $Url
        if ($repo.Length -gt 0) { return @{ Kind = 'GitHub'; Id = $repo } }
    }
    $sf = [regex]::Match($Url, '(?i)sourceforge\.net/(?:projects|p)/([^/?#\s]+)')
    if ($sf.Success) { return @{ Kind = 'SourceForge'; Id = $sf.Groups[1].Value } }
    return $null
}

$script:EngineActions['websiteHelperAnalyze'] = {
    param($Request)
    $data = Get-EngineValue $Request 'Data'
    $url = ([string](Get-EngineValue $data 'PageUrl' '')).Trim()
    $name = ([string](Get-EngineValue $data 'Name' '')).Trim()
    $purpose = ([string](Get-EngineValue $data 'Purpose' '')).Trim()
    $extraHosts = [string](Get-EngineValue $data 'ExtraHosts' '')
    $versionPageUrl = ([string](Get-EngineValue $data 'VersionPageUrl' '')).Trim()
    $app = Get-EngineValue $data 'App'
    $stats = New-EngineHelperStats
    $range = Get-EngineHelperRange $data $app
    $issues = New-Object System.Collections.Generic.List[string]
    $notes = New-Object System.Collections.Generic.List[string]
    $analysis = [ordered]@{
        PageUrl = $url; EffectivePageUrl = ''; PageHost = ''; Kind = 'Page'; Title = ''; ProductName = ''; FileCount = 0; CandidateCount = 0
        Requests = 0; Ms = 0; Bytes = [long]0; LinkChecks = 0; Limits = '중간 페이지 2개까지'; LimitsReached = @(); Rendered = $false; Renderer = ''
        PlainText = ''; HttpNotice = ''; HttpsCheck = ''; StartHref = ''; EntryPoints = @(); VersionRange = $range.Range; VersionRangeFrom = $range.From
        Issues = @(); Notes = @(); FollowedPages = @(); Candidates = @()
    }
    $uri = $null
    if (-not [Uri]::TryCreate($url, [UriKind]::Absolute, [ref]$uri) -or ($uri.Scheme -ne 'http' -and $uri.Scheme -ne 'https')) {
        Stop-EngineAction -Message ('페이지 주소는 https:// 또는 http://로 시작해야 합니다: ' + $url)
    }
    $provider = Get-EngineHelperProvider $url
    if ($null -ne $provider) {
        # GitHub and SourceForge pages get no file list: their own source kinds read them.
        $analysis.Kind = $provider.Kind
        $analysis.PageHost = $uri.Host.ToLowerInvariant()
        if ($provider.Kind -eq 'GitHub') { $analysis.GitHubRepo = $provider.Id } else { $analysis.SourceForgeProject = $provider.Id }
        $analysis.Notes = @($provider.Kind + ' 주소입니다 · ' + $provider.Kind + ' 출처로 등록하면 새 버전을 바로 읽습니다.')
        New-EngineResponse -Message 'OK' -Data ([ordered]@{ Analysis = $analysis })
        return
    }
    $page = Read-EngineHelperPage -Url $url -Stats $stats
    $analysis.HttpNotice = $page.HttpNotice; $analysis.HttpsCheck = $page.HttpsCheck
    if ($page.HttpsCheck.Length -gt 0) { $analysis.PageUrl = $page.Url }
    $analysis.EffectivePageUrl = $page.Url
    $analysis.PageHost = ([Uri]$page.Url).Host.ToLowerInvariant()
    if (-not $page.Ok) {
        $analysis.Kind = 'Unavailable'
        $issues.Add('페이지를 읽지 못했습니다: ' + $page.Error)
    }
    elseif ($page.IsFile) {
        $analysis.Kind = 'File'
        $issues.Add('이 주소는 페이지가 아니라 파일입니다: ' + (Get-EngineUrlFileName $page.Url))
    }
    else {
        $analysis.Title = $page.Title
        $analysis.PlainText = $page.Text
        if ($name.Length -gt 0 -and (Get-EngineHelperNameWord $page.Text).Contains((Get-EngineHelperNameWord $name))) { $analysis.ProductName = $name }
        $found = Get-EngineHelperRows -Page $page -Name $name -Purpose $purpose -ExtraHosts $extraHosts -Stats $stats -Follow
        $rows = $found.Rows.ToArray()
        # The app's saved rules, when they are for this page: the rows they pick, the newest as the start.
        if ($null -ne $app -and (Get-EngineText $app 'WebsitePageUrl') -eq $url) {
            $rules = @('WebsiteFileRegex', 'WebsiteLinkText', 'WebsiteLinkQueryName', 'WebsiteLinkQueryValue', 'WebsiteHrefRegex' | ForEach-Object { Get-EngineText $app $_ })
            if (($rules -join '').Length -gt 0) {
                $picked = @(foreach ($row in $rows) {
                    if ($row.Via.Length -gt 0) { continue }
                    $match = $null
                    try { $match = Test-EngineWebsiteLink $found.Links['|' + $row.Href] $rules[0] $rules[1] $rules[2] $rules[3] $rules[4] } catch { }
                    if ($null -ne $match) { $row.SavedRule = 'Match'; $row }
                })
                if ($picked.Count -gt 0) {
                    $start = (Get-EngineVersionOrder $picked)[0]
                    $start.SavedRule = 'Start'; $analysis.StartHref = $start.Href
                }
            }
        }
        $files = @($rows | Where-Object { $_.Format.Length -gt 0 })
        $analysis.FileCount = [int]$files.Count
        $analysis.CandidateCount = [int]$rows.Count
        $analysis.Candidates = $rows
        $analysis.FollowedPages = @($found.Followed.ToArray())
        # The causes, when no row can be recommended.
        if (@($rows | Where-Object { $_.Recommended }).Count -eq 0 -and $purpose -ne 'VersionOnly') {
            if ($rows.Count -eq 0) { $issues.Add('페이지에 링크가 없습니다 (스크립트로 만드는 페이지일 수 있음).') }
            elseif ($files.Count -eq 0) { $issues.Add('받을 파일 링크를 찾지 못했습니다 · 파일 이름(.zip, .exe 등)이 드러난 링크가 없습니다.') }
            foreach ($pair in @(@('Ad', '광고 링크'), @('ThirdParty', '다운로드 포털 링크'))) {
                $count = @($rows | Where-Object { $_.Origin -eq $pair[0] }).Count
                if ($count -gt 0) { $issues.Add($pair[1] + ' ' + $count + '개는 받을 파일로 쓰지 않습니다.') }
            }
            $kinds = @($files | Where-Object { $_.Role -ne 'Main' }).Count
            if ($kinds -gt 0) { $issues.Add('프로그램 파일이 아닌 파일(다른 운영체제 · 소스 · 해시 등) ' + $kinds + '개는 권하지 않습니다.') }
            $pre = @($files | Where-Object { $_.Channel -ne 'Stable' }).Count
            if ($pre -gt 0) { $issues.Add('시험판 파일 ' + $pre + '개는 권하지 않습니다.') }
        }
    }
    if ($purpose -eq 'VersionOnly' -and $analysis.Kind -eq 'Page') {
        $versionSource = $page
        $analysis.VersionPageFrom = 'A'
        if ($versionPageUrl.Length -gt 0) {
            $analysis.VersionPageFrom = 'B'
            $versionSource = Read-EngineHelperPage -Url $versionPageUrl -Stats $stats
            if (-not $versionSource.Ok) { $analysis.VersionPageError = '버전이 적힌 페이지를 읽지 못했습니다: ' + $versionSource.Error }
        }
        $analysis.VersionPageUrlUsed = [string]$versionSource.Url
        $analysis.VersionPageRendered = $false
        $analysis.VersionPage = New-EngineHelperVersionPage -Page $versionSource -RequestedUrl $versionPageUrl -Name $name -Channel '' -Stats $stats
    }
    $analysis.Issues = @($issues.ToArray()); $analysis.Notes = @($notes.ToArray())
    $analysis.Requests = [int]$stats.Requests; $analysis.Bytes = [long]$stats.Bytes; $analysis.Ms = [int]$stats.Watch.ElapsedMilliseconds
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ Analysis = $analysis })
}

$script:EngineActions['websiteHelperVersionPage'] = {
    param($Request)
    $data = Get-EngineValue $Request 'Data'
    $url = ([string](Get-EngineValue $data 'VersionPageUrl' '')).Trim()
    $stats = New-EngineHelperStats
    $page = Read-EngineHelperPage -Url $url -Stats $stats
    if (-not $page.Ok) { Stop-EngineAction -Message ('버전이 적힌 페이지를 읽지 못했습니다: ' + $page.Error) }
    $versionPage = New-EngineHelperVersionPage -Page $page -RequestedUrl $url -Name ([string](Get-EngineValue $data 'Name' '')) `
        -Channel ([string](Get-EngineValue $data 'Channel' '')) -Stats $stats
    if ($page.HttpNotice.Length -gt 0) { $versionPage.Notes = @($versionPage.Notes) + @($page.HttpNotice) }
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ VersionPage = $versionPage })
}

$script:EngineActions['websiteHelperPhraseRule'] = {
    param($Request)
    $data = Get-EngineValue $Request 'Data'
    $url = ([string](Get-EngineValue $data 'PageUrl' '')).Trim()
    $phrase = ([string](Get-EngineValue $data 'Phrase' '')).Trim()
    if ($phrase.Length -eq 0) { Stop-EngineAction -Message '버전 문구를 넣어 주세요.' }
    if ($phrase.Length -gt 400) { Stop-EngineAction -Message '버전 문구가 너무 깁니다 (400자까지).' }
    $text = [string](Get-EngineValue $data 'PlainText' '')
    $stats = New-EngineHelperStats
    $effective = $url
    if ($text.Length -eq 0) {
        $page = Read-EngineHelperPage -Url $url -Stats $stats
        if (-not $page.Ok) { Stop-EngineAction -Message ('페이지를 읽지 못했습니다: ' + $page.Error) }
        $text = $page.Text; $effective = $page.Url
    }
    $rule = New-EngineHelperPhraseRule -Text $text -Phrase $phrase -Version ([string](Get-EngineValue $data 'Version' '')) `
        -Occurrence ([int](Get-EngineValue $data 'Occurrence' -1))
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ PageUrl = $url; EffectiveUrl = $effective; Requests = [int]$stats.Requests; Phrase = $rule })
}

function Get-EngineHelperContextRule {
    # A rule for the version shown in a piece of the page (the link's row, the heading above it, the page
    # title): the first page line holding that text, read at that version. Rule '' when none reads it first.
    param([string]$Text, [string]$Context)
    $version = Get-EngineHelperTextVersion $Context
    $found = @{ Rule = ''; Version = $version }
    if ($version.Length -eq 0) { return $found }
    $offset = 0
    foreach ($line in $Text.Split("`n")) {
        if ($line.Contains($Context) -or $Context.Contains($line)) {
            $match = [regex]::Match($line, '(?<![0-9A-Za-z_.\-])[vV]?(?<v>' + [regex]::Escape($version) + ')(?![0-9A-Za-z_\-]|\.[0-9])')
            if ($match.Success) {
                $found.Rule = Get-EngineHelperAnchoredRule -Text $Text -At ($offset + $match.Groups['v'].Index)
                return $found
            }
        }
        $offset += $line.Length + 1
    }
    return $found
}

function Copy-EngineHelperLink {
    # A link as the next (or an older) release would show it: every place of the version replaced.
    param($Link, [string]$Version, [string]$To)
    return [ordered]@{
        Href = $Link.Href.Replace($Version, $To); FileName = $Link.FileName.Replace($Version, $To); Query = $Link.Query.Replace($Version, $To)
        Texts = @(foreach ($text in $Link.Texts) { $text.Replace($Version, $To) }); Version = $To
    }
}

$script:EngineActions['websiteHelperPreview'] = {
    param($Request)
    $data = Get-EngineValue $Request 'Data'
    $value = { param($key) ([string](Get-EngineValue $data $key '')).Trim() }
    $pageUrl = & $value 'PageUrl'; $href = & $value 'Href'; $via = & $value 'ViaHref'; $choice = & $value 'VersionChoice'
    $custom = & $value 'CustomVersionRegex'; $extraHosts = & $value 'ExtraHosts'; $purpose = & $value 'Purpose'
    $installerChoice = & $value 'InstallerChoice'; $versionPageUrl = & $value 'VersionPageUrl'; $versionPageRule = & $value 'VersionPageRule'
    $channelChoice = & $value 'ChannelChoice'; $name = & $value 'Name'
    $productConfirmed = Test-EngineFlag (Get-EngineValue $data 'ProductConfirmed' $false)
    $app = Get-EngineValue $data 'App'
    $range = Get-EngineHelperRange $data $app
    $stats = New-EngineHelperStats
    $versionOnly = $purpose -eq 'VersionOnly'
    if ($installerChoice -eq 'DownloadOnly') { $purpose = 'Installer' }
    $blockers = New-Object System.Collections.Generic.List[string]
    $warnings = New-Object System.Collections.Generic.List[string]
    $causes = New-Object System.Collections.Generic.List[object]
    $tests = New-Object System.Collections.Generic.List[object]
    $cause = { param($code, $values) if ($null -eq $values) { $values = [ordered]@{} }; $causes.Add([ordered]@{ Code = $code; Values = $values }) }
    $preview = [ordered]@{
        Ready = $false; Manual = $false; File = ''; Kind = ''; KindLabel = ''; Format = ''; Architecture = ''; Channel = ''; Role = ''; Origin = ''
        Version = ''; VersionFrom = ''; VersionEvidence = ''; Href = $href; FinalUrl = ''; FinalHost = ''; PageUrl = $pageUrl; ViaHref = $via
        StepPageUrl = ''; UrlChange = ''; Evidence = ''; Requests = 0; Ms = 0; NeedsHosts = @(); Blockers = @(); Warnings = @(); VersionNotes = @()
        Conflicts = @(); Tests = @(); Fields = [ordered]@{}; Purpose = $purpose; ServedFileName = ''; ServedVersion = ''; Causes = @()
        ReleaseTypes = @(); ReleaseTypeChoice = ''; VersionRange = $range.Range; VersionRangeFrom = $range.From
    }
    $page = Read-EngineHelperPage -Url $pageUrl -Stats $stats
    if (-not $page.Ok -or $page.IsFile) { Stop-EngineAction -Message ('페이지를 읽지 못했습니다: ' + $page.Error + ' (' + $pageUrl + ')') }
    if ($page.HttpNotice.Length -gt 0) { $warnings.Add($page.HttpNotice) }
    $filePage = $page
    if ($via.Length -gt 0 -and -not $versionOnly) {
        # The file is on the download page the start page leads to: that page is the one to save.
        $filePage = Read-EngineHelperPage -Url $via -Stats $stats
        if (-not $filePage.Ok -or $filePage.IsFile) { Stop-EngineAction -Message ('중간 페이지를 읽지 못했습니다: ' + $filePage.Error + ' (' + $via + ')') }
        $preview.StepPageUrl = $filePage.Url; $preview.UrlChange = $filePage.Url
    }
    $fields = $preview.Fields
    $fields.WebsitePageUrl = $filePage.Url
    foreach ($key in @('WebsiteVersionSource', 'WebsiteVersionRegex', 'WebsiteFileRegex', 'WebsiteHrefRegex', 'WebsiteDownloadFileName', 'WebsiteVersionPageUrl')) { $fields[$key] = '' }
    $pageHost = ([Uri]$filePage.Url).Host.ToLowerInvariant()
    $fields.WebsiteAllowedHosts = ((Get-EngineAllowedHosts '' $extraHosts) | Where-Object { $_ -ne $pageHost }) -join ';'

    # The chosen link: a row of the page, or a pasted address read as one link of it.
    $row = $null; $link = $null
    if (-not $versionOnly) {
        if ($href.Length -eq 0) { Stop-EngineAction -Message '받을 파일 링크를 고르세요.' }
        $found = Get-EngineHelperRows -Page $filePage -Name $name -Purpose $purpose -ExtraHosts $extraHosts -Stats $stats
        foreach ($candidate in $found.Rows) { if ($candidate.Href -eq $href) { $row = $candidate; $link = $found.Links['|' + $href]; break } }
        if ($null -eq $row) {
            $single = @(Get-EnginePageLinks -Html ('<a href="' + [System.Net.WebUtility]::HtmlEncode($href) + '"></a>') -BaseUrl $filePage.Url -AllowedHosts (Get-EngineAllowedHosts $filePage.Url $extraHosts))
            if ($single.Count -eq 0) { Stop-EngineAction -Message ('링크 주소가 올바르지 않습니다: ' + $href) }
            $link = $single[0]; $href = $link.Href; $preview.Href = $href; $preview.Manual = $true
            $row = New-EngineHelperCandidate -Link $link -Page $filePage -Place $null -Name $name
        }
        foreach ($key in @('Kind', 'KindLabel', 'Format', 'Architecture', 'Channel', 'Role', 'Origin')) { $preview[$key] = $row[$key] }
        $preview.File = $row.FileName
        foreach ($blocker in $row.Blockers) { $blockers.Add($blocker) }
        if ($row.Older) { & $cause 'OlderFile' $null; $warnings.Add('페이지에 이 파일보다 새 버전의 파일이 있습니다.') }
        if ($row.Role -ne 'Main') { & $cause 'NotProgramFile' ([ordered]@{ Role = $row.Role }); $blockers.Add('프로그램 파일이 아닙니다 (' + $row.Role + ').') }
        if ($row.Channel -ne 'Stable' -and $channelChoice -ne $row.Channel) {
            & $cause 'Channel' ([ordered]@{ Channel = $row.Channel }); $blockers.Add('시험판(' + $row.Channel + ') 파일입니다 · 안정판 파일을 고르세요.')
        }
        if ($row.ProductMatch -eq 'None' -and -not $productConfirmed) {
            & $cause 'OtherProduct' ([ordered]@{ Unsure = 'True'; Name = $name; Doubt = $row.FileName })
            $blockers.Add('파일 이름에 프로그램 이름(' + $name + ')이 없습니다 · 이 프로그램의 파일이 맞는지 확인하세요.')
        }
        if ($href -match '(?i)^https?://(www\.)?github\.com/[^/]+/[^/]+/releases/' -or $href -match '(?i)^https?://([a-z0-9-]+\.)*sourceforge\.net/') {
            $kind = 'SourceForge'
            if ($href -match '(?i)github\.com') { $kind = 'GitHub' }
            & $cause 'DedicatedSource' ([ordered]@{ Kind = $kind }); $blockers.Add($kind + '에서 배포하는 파일입니다 · ' + $kind + ' 출처로 등록하세요.')
        }
        if ($purpose -eq '' -and @('Installer', 'Msi', 'Paf') -contains $row.Kind) {
            & $cause 'InstallerForManage' $null
            $preview.ExtractChoice = [ordered]@{ Offered = $true; Chosen = ($installerChoice -eq 'Extract'); Message = '설치 파일입니다 · 설치판 다운로드로 바꾸거나 다른 파일을 고르세요.' }
            if ($installerChoice -eq 'Extract') { $blockers.Add('설치 파일 풀기 시험(EXE 추출)은 지원하지 않습니다 · 설치판 다운로드로 바꾸거나 휴대용 파일을 고르세요.') }
            else { $blockers.Add('설치 파일입니다 · 프로그램 관리에는 휴대용 또는 압축 파일이 필요합니다.') }
        }
    }

    # The version: the file name, or a page-text rule (a statement, a pasted or typed rule, the link's row...).
    $fileVersion = ''
    if ($null -ne $row) { $fileVersion = $row.FileVersion }
    $text = $filePage.Text
    $rule = ''; $from = ''
    if (-not $versionOnly -and $fileVersion.Length -gt 0 -and @('', 'FileName') -contains $choice -and $versionPageRule.Length -eq 0) {
        $fields.WebsiteVersionSource = 'FileName'
        $preview.Version = $fileVersion; $preview.VersionFrom = 'FileName'; $preview.VersionEvidence = $row.FileName
    }
    else {
        if ($versionPageRule.Length -gt 0 -or $choice -eq 'Custom') {
            $rule = $versionPageRule; $from = 'Statement'
            if ($versionPageRule.Length -eq 0) { $rule = $custom; $from = 'Custom' }
            # A rule made on the analysed page reads that page, also when the file is on the page it leads to.
            if ($versionPageUrl.Length -eq 0 -and $filePage.Url -ne $page.Url) { $versionPageUrl = $page.Url }
            if ($versionPageUrl.Length -gt 0 -and $versionPageUrl -ne $filePage.Url) {
                $versionPage = $page
                if ($versionPageUrl -ne $pageUrl -and $versionPageUrl -ne $page.Url) { $versionPage = Read-EngineHelperPage -Url $versionPageUrl -Stats $stats }
                if (-not $versionPage.Ok) { Stop-EngineAction -Message ('버전이 적힌 페이지를 읽지 못했습니다: ' + $versionPage.Error) }
                $text = $versionPage.Text
                $fields.WebsiteVersionPageUrl = $versionPage.Url
                if ($from -eq 'Custom') { $from = 'CustomVersionPage' } else { $from = 'VersionPage' }
            }
        }
        else {
            $context = ''
            $kind = $choice
            if ($kind -eq '' -and $null -ne $row -and @('Row', 'Heading', 'Title') -contains $row.VersionSource) { $kind = $row.VersionSource }
            if ($kind -eq 'Title') { $context = $filePage.Title }
            elseif ($kind -eq 'Row' -and $null -ne $row) { $context = $row.VersionContext }
            elseif ($kind -eq 'Heading') {
                $place = (Get-EngineHelperLinkPlaces $filePage.Html $filePage.Url)[$href]
                if ($null -ne $place) { $context = $place.Heading }
            }
            if (@('Row', 'Heading', 'Title') -contains $kind) { $rule = (Get-EngineHelperContextRule $text $context).Rule; $from = $kind }
            elseif ($kind -ne 'FileName') {
                $statements = Find-EngineHelperStatements -Text $text -Name $name
                $best = (New-EngineHelperVersionPage -Page $filePage -RequestedUrl $filePage.Url -Name $name -Channel '' -Stats $stats).Recommended
                if ($best -ge 0) { $rule = $statements[$best].Rule; $from = 'Statement' }
            }
        }
        if ($rule.Length -eq 0) {
            & $cause 'VersionRuleMissing' $null
            $blockers.Add('버전 찾기 규칙을 만들지 못했습니다 · 버전 문구를 고르거나 붙여 넣으세요.')
        }
        else {
            $fields.WebsiteVersionSource = 'PageText'; $fields.WebsiteVersionRegex = $rule
            $read = Get-EngineHelperFirstVersion $rule $text $range.Range
            $preview.Version = $read.Version; $preview.VersionFrom = $from; $preview.VersionEvidence = $read.Evidence
            if ($read.Error.Length -gt 0) { & $cause 'NoVersion' $null; $blockers.Add($read.Error) }
        }
    }
    # The link rule: the file name with its version generalised, else the whole address.
    if ($null -ne $row) {
        if ($fileVersion.Length -gt 0) {
            $at = $row.FileName.IndexOf($fileVersion)
            $fields.WebsiteFileRegex = [regex]::Escape($row.FileName.Substring(0, $at)) + $script:EngineHelperVersionGroup + [regex]::Escape($row.FileName.Substring($at + $fileVersion.Length))
        }
        else { $fields.WebsiteHrefRegex = [regex]::Escape($href) }
    }

    # Test 1: the link reaches a file (HEAD, redirects followed, stopping before hosts not allowed).
    if (-not $versionOnly) {
        Write-EngineProgress -Status '링크 확인 중' -Detail $href
        # A numbered mirror host (dl2.cdn.example) may be allowed as a family: its number may change.
        $families = @(([string](Get-EngineValue $data 'ExtraHostFamilies' '')).Split(';') | ForEach-Object { $_.Trim().ToLowerInvariant() } | Where-Object { $_.Length -gt 0 })
        $allowed = Get-EngineAllowedHosts $filePage.Url $extraHosts
        $used = New-Object System.Collections.Generic.List[string]
        for ($pass = 0; $pass -lt 3; $pass++) {
            $answer = & $script:EngineActions['websiteLinkProbe'] ([pscustomobject]@{ Data = [pscustomobject]@{ Href = $href; PageUrl = $filePage.Url; AllowedHosts = ($allowed -join ';') } })
            $probe = $answer.Data.Probe
            $stats.Requests += @($probe.Hops).Count
            $family = ''
            if (@($probe.SuggestedHosts).Count -gt 0) { $family = Get-EngineHostFamily ([string]@($probe.SuggestedHosts)[0]) }
            if ($family.Length -eq 0 -or $families -notcontains $family) { break }
            $allowed += @($probe.SuggestedHosts)[0]
            if (-not $used.Contains($family)) { $used.Add($family) }
        }
        $preview.HostFamiliesUsed = @($used.ToArray())
        $fields.WebsiteAllowedHostFamilies = $used -join ';'
        if ($family.Length -gt 0 -and $families -notcontains $family) {
            $preview.HostFamilyOffer = [ordered]@{ Host = [string]@($probe.SuggestedHosts)[0]; Family = $family
                Scope = '이름 앞부분(' + $family.Split('#')[0] + ') 뒤의 번호만 다른 ' + $family.Substring($family.IndexOf('#') + 2) + ' 서버만 허용합니다 (예: ' + $family.Replace('#', '1') + ', ' + $family.Replace('#', '2') + ').' }
        }
        $preview.FinalUrl = $probe.FinalUrl; $preview.FinalHost = $probe.FinalHost
        $preview.NeedsHosts = @($probe.SuggestedHosts)
        $served = [string]$probe.ContentDispositionFileName
        $isPage = $probe.ContentType -match '(?i)text/html|application/xhtml' -and $served.Length -eq 0
        $reached = @(200, 206) -contains [int]$probe.StatusCode -and -not $isPage -and $probe.StopReason.Length -eq 0
        $detail = ''
        if ($preview.NeedsHosts.Count -gt 0) {
            $list = $preview.NeedsHosts -join ', '
            $detail = '허용하지 않은 호스트 앞에서 멈췄습니다: ' + $list
            & $cause 'HostNotAllowed' ([ordered]@{ Hosts = @($preview.NeedsHosts) }); $blockers.Add('허용하지 않은 다운로드 호스트입니다: ' + $list)
        }
        elseif ($reached) { $detail = '파일에 닿았습니다: ' + $(if ($served.Length -gt 0) { $served } else { $probe.FinalPathFileName }) + ' (' + $probe.FinalHost + ')' }
        elseif ($isPage) { $detail = '파일이 아니라 웹 페이지로 이어집니다.'; & $cause 'HtmlPage' $null; $blockers.Add('링크가 파일이 아니라 웹 페이지로 이어집니다.') }
        else {
            $detail = $probe.StopReason
            if ($detail.Length -eq 0) { $detail = 'HTTP ' + $probe.StatusCode + ' ' + (Get-EngineHttpReason ([int]$probe.StatusCode)) }
            & $cause 'LinkCheckFailed' $null; $blockers.Add('링크를 확인하지 못했습니다: ' + $detail)
        }
        $tests.Add([ordered]@{ Name = '링크 확인'; Detail = $detail; Ok = $reached })
        # An encrypted archive (the zip header's flag, from its first bytes) needs the page's public
        # password or a stored one.
        $password = [regex]::Match($filePage.Text, '(?im)^([^\n:]*(?:password|암호|비밀번호)[^\n:]*)[:：]\s*(\S+)')
        if ($reached -and $preview.Format -eq 'ZIP') {
            try {
                $stats.Requests++
                $head = Invoke-EngineWebRequest -Uri $probe.FinalUrl -Range 'bytes=0-29' -MaximumRedirection 0 -TimeoutSec 30
                $bytes = $head.Bytes
                if ($null -ne $bytes -and $bytes.Length -ge 8 -and $bytes[0] -eq 0x50 -and $bytes[1] -eq 0x4B -and $bytes[2] -eq 3 -and $bytes[3] -eq 4) {
                    $preview.ArchiveEncrypted = (($bytes[6] -band 1) -eq 1)
                }
            }
            catch { }
        }
        $passwordChoice = & $value 'ArchivePasswordChoice'
        if ($preview.Contains('ArchiveEncrypted') -and $preview.ArchiveEncrypted) {
            $preview.ArchivePasswordLabel = '압축 파일 암호'
            if ($password.Success) { $preview.ArchivePasswordLabel = $password.Groups[1].Value.Trim(); $preview.ArchivePasswordSuggestion = $password.Groups[2].Value }
            if ($passwordChoice -eq 'Page' -and $password.Success) { $fields.ArchivePasswordMode = 'Page' }
            elseif ($passwordChoice -eq 'Stored') { $fields.ArchivePasswordMode = 'Stored' }
            else {
                & $cause 'ArchivePassword' ([ordered]@{ Public = [string]$password.Success })
                $blockers.Add('암호가 걸린 압축 파일입니다 · 압축 파일 암호를 고르세요.')
            }
        }
        if ($served.Length -gt 0) {
            $preview.ServedFileName = $served; $preview.ServedVersion = Get-EngineFileNameVersion $served
            if ($preview.VersionFrom -eq 'FileName' -and $preview.ServedVersion.Length -gt 0 -and $preview.ServedVersion -ne $preview.Version) {
                & $cause 'ServedVersionConflict' ([ordered]@{ ServedVersion = $preview.ServedVersion; Version = $preview.Version })
            }
        }
        if ($preview.File.Length -eq 0) {
            if ($served.Length -gt 0) { $preview.File = $served; $fields.WebsiteDownloadFileName = $served }
            elseif (-not $isPage) {
                & $cause 'FileNameUnknown' ([ordered]@{ Reached = [string]$reached })
                $blockers.Add('받을 파일 이름을 알 수 없습니다 · 저장할 파일 이름을 넣으세요.')
            }
        }
    }

    # Test 2: the check as it runs after saving, with these fields.
    Write-EngineProgress -Status '실제 확인 중' -Detail $filePage.Url
    $check = [ordered]@{}
    if ($null -ne $app) { foreach ($property in $app.PSObject.Properties) { $check[$property.Name] = $property.Value } }
    $check.SourceType = 'Website'; $check.Purpose = $purpose; $check.VersionRange = $range.Range
    foreach ($key in @('WebsiteLinkText', 'WebsiteLinkQueryName', 'WebsiteLinkQueryValue')) { $check[$key] = '' }
    foreach ($key in $fields.Keys) { $check[$key] = $fields[$key] }
    $ok = $false; $detail = ''
    if ($fields.WebsiteVersionSource.Length -gt 0) {
        try {
            $stats.Requests++
            if ($fields.WebsiteVersionPageUrl.Length -gt 0) { $stats.Requests++ }
            $site = Read-EngineWebsite -App $check -NeedLink (-not $versionOnly)
            $file = ''
            if ($site.Assets.Count -gt 0) { $file = [string]$site.Assets[0].Name }
            $ok = $site.PlanError.Length -eq 0 -and $site.Version -eq $preview.Version -and ($versionOnly -or ($site.Assets.Count -gt 0 -and $site.Assets[0].Url -eq $href))
            if ($site.PlanError.Length -gt 0) { $detail = $site.PlanError } else { $detail = '버전 ' + $site.Version + $(if ($file.Length -gt 0) { ' · 파일 ' + $file } else { '' }) }
            if ($site.Picker.SelectorError -match '여러 개') { & $cause 'MultipleMatchingLinks' ([ordered]@{ Count = [int]@($site.Picker.MatchingIndexes).Count }) }
        }
        catch { $detail = $_.Exception.Message }
        if (-not $ok) {
            if ($preview.Manual) { & $cause 'ManualLink' $null } else { & $cause 'RealCheckMismatch' $null }
        }
    }
    else { $detail = '버전을 읽는 방법이 정해지지 않았습니다.' }
    $tests.Add([ordered]@{ Name = '저장 뒤 확인과 같은 실제 확인'; Detail = $detail; Ok = $ok })

    # Test 3: the next release (every place of the number raised) with an older one mixed in.
    $next = ''; $mockOk = $false; $mockRead = ''
    if ($preview.Version -match '^[0-9]+(\.[0-9]+)+$') {
        $next = Get-EngineHelperNextVersion $preview.Version
        $older = '0.9.1'
        $mockOk = $true
        if ($null -ne $link) {
            $mocks = @($link; (Copy-EngineHelperLink $link $preview.Version $next); (Copy-EngineHelperLink $link $preview.Version $older))
            if ($fileVersion.Length -eq 0) { $mocks = @($link) }
            $picked = @(foreach ($mock in $mocks) {
                $match = Test-EngineWebsiteLink $mock $fields.WebsiteFileRegex '' '' '' $fields.WebsiteHrefRegex
                if ($null -eq $match) { continue }
                $version = ''
                if ($match -is [System.Text.RegularExpressions.Match]) { $version = Get-EngineMatchVersion $match }
                [ordered]@{ Version = $version; Href = $mock.Href }
            })
            $expected = $link.Href
            if ($fileVersion.Length -gt 0) { $expected = $link.Href.Replace($preview.Version, $next) }
            $top = $null
            if ($picked.Count -gt 0) { $top = (Get-EngineVersionOrder $picked)[0] }
            if ($null -eq $top -or $top.Href -ne $expected) { $mockOk = $false }
            if ($null -ne $top) { $mockRead = $top.Version }
        }
        if ($fields.WebsiteVersionSource -eq 'PageText' -and $rule.Length -gt 0) {
            $read = Get-EngineHelperFirstVersion $rule $text
            $mockText = $text.Substring(0, $read.Index) + $next + $text.Substring($read.Index + $preview.Version.Length) + "`n" + $read.Evidence.Replace($preview.Version, $older)
            $mockRead = (Get-EngineHelperFirstVersion $rule $mockText).Version
            if ($mockRead -ne $next) { $mockOk = $false }
        }
        if (-not $mockOk) {
            if ($mockRead -eq $older) { & $cause 'OlderMixFailed' $null } else { & $cause 'NextVersionFailed' $null }
        }
    }
    $mockDetail = '다음 버전 ' + $next + '과(와) 지난 버전을 섞어도 ' + $next + '을(를) 고릅니다.'
    if (-not $mockOk) { $mockDetail = '다음 버전 ' + $next + '을(를) 고르지 못했습니다' + $(if ($mockRead.Length -gt 0) { ' (읽은 버전 ' + $mockRead + ')' } else { '' }) + '.' }
    if ($next.Length -eq 0) { $mockDetail = '버전이 없어 다음 버전을 시험하지 못했습니다.' }
    $tests.Add([ordered]@{ Name = '다음 버전 모의 시험'; Detail = $mockDetail; Ok = $mockOk })

    if ($preview.Version.Length -eq 0 -and @($causes | Where-Object { $_.Code -eq 'VersionRuleMissing' -or $_.Code -eq 'NoVersion' }).Count -eq 0) { & $cause 'NoVersion' $null }
    $statements = Find-EngineHelperStatements -Text $filePage.Text -Name $name
    $preview.GuideEvidence = [ordered]@{
        FileNameVersion = $fileVersion; FileName = $preview.File; PageStatement = $(if ($statements.Count -gt 0) { $statements[0].Text } else { '' })
        PageStatements = [int]$statements.Count; VersionPageUsed = ($fields.WebsiteVersionPageUrl.Length -gt 0); VersionFrom = $preview.VersionFrom
    }
    $preview.Evidence = $preview.VersionEvidence
    $preview.Tests = @($tests.ToArray()); $preview.Blockers = @($blockers.ToArray()); $preview.Warnings = @($warnings.ToArray()); $preview.Causes = @($causes.ToArray())
    $preview.Ready = $blockers.Count -eq 0 -and $preview.Version.Length -gt 0 -and @($tests | Where-Object { -not $_.Ok }).Count -eq 0
    $preview.Requests = [int]$stats.Requests; $preview.Ms = [int]$stats.Watch.ElapsedMilliseconds
    New-EngineResponse -Message 'OK' -Data ([ordered]@{ Preview = $preview })
}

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
