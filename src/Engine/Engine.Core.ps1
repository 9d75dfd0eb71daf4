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
