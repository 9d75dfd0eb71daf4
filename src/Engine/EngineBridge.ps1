# EngineBridge.ps1: the script ProcessPowerShellEngine runs. It loads Engine.Core.ps1 from its own
# folder, reads the request, runs the action and writes the response as the last stdout line. Progress
# and interaction lines carry a "##PM:" prefix; cancel.request and answer-<Id>.json arrive in
# ControlDirectory. A host started ahead finds no request file yet: it waits for it there, with the
# core already loaded.
param([string]$RequestFile, [string]$ProjectRoot, [string]$ControlDirectory = '')

$ErrorActionPreference = 'Stop'
$bridgeUtf8 = New-Object System.Text.UTF8Encoding($false)
[Console]::OutputEncoding = $bridgeUtf8
$bridgeExit = 0
$response = $null

function Wait-EngineBridgeRequest {
    # Stops waiting when the request arrives (true), or on release, when the starting process is
    # gone, or after 10 minutes (false).
    $parentId = 0
    [void][int]::TryParse([string]$env:PORTABLE_MANAGER_PARENT_PID, [ref]$parentId)
    $release = [System.IO.Path]::Combine($ControlDirectory, 'release')
    $watch = [System.Diagnostics.Stopwatch]::StartNew()
    $nextParentCheck = 0
    while ($watch.Elapsed.TotalMinutes -lt 10) {
        if ([System.IO.File]::Exists($RequestFile)) { return $true }
        if ([System.IO.File]::Exists($release)) { return $false }
        if ($parentId -gt 0 -and $watch.ElapsedMilliseconds -ge $nextParentCheck) {
            $nextParentCheck = $watch.ElapsedMilliseconds + 1000
            if ($null -eq (Get-Process -Id $parentId -ErrorAction SilentlyContinue)) { return $false }
        }
        Start-Sleep -Milliseconds 25
    }
    return [System.IO.File]::Exists($RequestFile)
}

try {
    . ([System.IO.Path]::Combine($PSScriptRoot, 'Engine.Core.ps1'))
    Initialize-EngineContext -ProjectRoot $ProjectRoot -ControlDirectory $ControlDirectory
    if (-not [System.IO.File]::Exists($RequestFile)) {
        if (-not (Wait-EngineBridgeRequest)) { exit 0 }
    }
    $request = [System.IO.File]::ReadAllText($RequestFile, $bridgeUtf8) | ConvertFrom-Json
    # The token never travels in the request file; it comes once through the environment.
    $settings = Get-EngineValue (Get-EngineValue $request 'Data') 'Settings'
    if ($null -ne $settings -and (Get-EngineValue $settings 'GitHubTokenFromEnvironment' $false) -eq $true) {
        Set-EngineValue $settings 'GitHubToken' ([string]$env:PORTABLE_MANAGER_GITHUB_TOKEN_ONCE)
        $settings.PSObject.Properties.Remove('GitHubTokenFromEnvironment')
    }
    [Environment]::SetEnvironmentVariable('PORTABLE_MANAGER_GITHUB_TOKEN_ONCE', $null)
    $action = [string](Get-EngineValue $request 'Action' '')
    $watch = [System.Diagnostics.Stopwatch]::StartNew()
    if ($action -ne 'ping') { Write-EngineLog 'START' }
    $response = Invoke-EngineRequest -Request $request
    if ($action -ne 'ping') { Write-EngineLog ('END Success=' + $response.Success + ' ms=' + $watch.ElapsedMilliseconds) }
}
catch {
    $bridgeExit = 1
    $response = [ordered]@{ Success = $false; Action = ''; Message = ('PowerShell 엔진을 준비하지 못했습니다: ' + $_.Exception.Message); Data = [ordered]@{} }
}

try { $json = ConvertTo-Json -InputObject $response -Depth 100 -Compress }
catch {
    $bridgeExit = 1
    $json = ConvertTo-Json -InputObject ([ordered]@{ Success = $false; Action = ''; Message = ('엔진 응답을 만들지 못했습니다: ' + $_.Exception.Message); Data = [ordered]@{} }) -Compress
}
[Console]::Out.WriteLine($json)
[Console]::Out.Flush()
exit $bridgeExit
