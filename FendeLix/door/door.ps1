# The program's console command, run by FendeLixPs beside the program:
#   door.ps1 describe | components [-Refresh] | install MODULE [-Update] | run [-Language L] [-Chunk S] FILE... -Root DIR
# It answers in JSON on stdout, one object per line; what a person reads goes to stderr.
param(
    [Parameter(Position = 0)][string]$Command = 'describe',
    [switch]$Refresh,
    [switch]$Update,
    [string]$Root = (Split-Path $PSScriptRoot),
    [string]$Language = 'auto',
    [int]$Chunk = 30,
    [Parameter(ValueFromRemainingArguments)][string[]]$Rest = @()
)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.IO.Compression.ZipFile
$Version = '1.0.0'
$Catalogue = Get-Content -Raw (Join-Path $PSScriptRoot 'components.json') | ConvertFrom-Json
$Config = Join-Path $Root 'config'
$OnWindows = $IsWindows
$Exe = if ($OnWindows) { '.exe' } else { '' }

function Say($object) { [Console]::Out.WriteLine(($object | ConvertTo-Json -Compress -Depth 6)) }
function Tell([string]$text) { [Console]::Error.WriteLine($text) }
# The program asks a run to stop through a file; the door looks for it between pieces of work.
function StopAsked { $env:FENDELIX_STOP -and (Test-Path $env:FENDELIX_STOP) }
function Now { [DateTime]::UtcNow }

# What the machine is, for the advice and the badge; names are the window's Russian keys.
function Machine {
    $lines = [System.Collections.Generic.List[object]]::new()
    $gpus = @()
    if ($OnWindows) {
        $lines.Add(@{ name = 'Windows'; text = (Get-CimInstance Win32_OperatingSystem).Caption })
        $lines.Add(@{ name = 'Процессор'; text = (Get-CimInstance Win32_Processor | Select-Object -First 1).Name })
        $gpus = @(Get-CimInstance Win32_VideoController | ForEach-Object Name)
        $memory = (Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory
    } else {
        $lines.Add(@{ name = 'Система'; text = [System.Runtime.InteropServices.RuntimeInformation]::OSDescription })
        $model = Select-String -Path /proc/cpuinfo -Pattern '^model name\s*:\s*(.+)$' -ErrorAction SilentlyContinue | Select-Object -First 1
        $cpu = if ($model) { $model.Matches[0].Groups[1].Value } else { [System.Runtime.InteropServices.RuntimeInformation]::ProcessArchitecture }
        $lines.Add(@{ name = 'Процессор'; text = "$cpu, $([Environment]::ProcessorCount) cores" })
        $vendors = @{ '0x10de' = 'NVIDIA'; '0x1002' = 'AMD'; '0x8086' = 'Intel' }
        foreach ($class in Get-ChildItem /sys/bus/pci/devices/*/class -ErrorAction SilentlyContinue) {
            if ((Get-Content $class) -notlike '0x03*') { continue }
            $vendor = Get-Content (Join-Path (Split-Path $class) 'vendor')
            $gpus += "$($vendors[$vendor] ?? $vendor) $(Get-Content (Join-Path (Split-Path $class) 'device'))"
        }
        $kb = Select-String -Path /proc/meminfo -Pattern '^MemTotal:\s*(\d+)' | Select-Object -First 1
        $memory = [long]$kb.Matches[0].Groups[1].Value * 1024
    }
    foreach ($gpu in $gpus) { $lines.Add(@{ name = 'Видеокарта'; text = $gpu }) }
    $lines.Add(@{ name = 'Память'; text = '{0:0} GB' -f ($memory / 1GB) })
    $disk = [System.IO.DriveInfo]::new([System.IO.Path]::GetPathRoot([System.IO.Path]::GetFullPath($Root)))
    $lines.Add(@{ name = 'Диск программы'; text = ('{0:0} GB free of {1:0} GB' -f ($disk.AvailableFreeSpace / 1GB), ($disk.TotalSize / 1GB)) })
    @{ lines = $lines; nvidia = [bool]($gpus -match 'NVIDIA') }
}

# Releases are asked at most once a day (-Refresh asks sooner), and not again within the hour after a failure.
function Releases([bool]$force) {
    $cacheFile = Join-Path $Config 'releases.json'
    $cache = if (Test-Path $cacheFile) { Get-Content -Raw $cacheFile | ConvertFrom-Json -AsHashtable } else { @{} }
    $settings = Join-Path $Config 'settings.json'
    $source = if (Test-Path $settings) { (Get-Content -Raw $settings | ConvertFrom-Json).Releases } else { '' }
    if ($cache.failed -and (Now) - [DateTime]$cache.failed -lt [TimeSpan]::FromHours(1)) { return $cache }
    if (-not $force -and $cache.checked -and $cache.source -eq $source -and (Now) - [DateTime]$cache.checked -lt [TimeSpan]::FromDays(1)) { return $cache }
    if (-not $source) { $cache.error = 'источник выпусков не задан: SETTINGS'; return $cache }
    try {
        $cache.releases = Invoke-RestMethod -Uri ($source.TrimEnd('/') + '/releases.json') -TimeoutSec 20 | ConvertTo-Json -Depth 5 | ConvertFrom-Json -AsHashtable
        $cache.checked = (Now).ToString('o'); $cache.failed = $null; $cache.error = ''; $cache.source = $source
    } catch {
        $cache.failed = (Now).ToString('o'); $cache.error = $_.Exception.Message
    }
    New-Item -ItemType Directory -Force $Config | Out-Null
    $cache | ConvertTo-Json -Depth 6 | Set-Content $cacheFile
    $cache
}

function Installed([string]$id) {
    $file = Join-Path $Root "engines/$id/version.txt"
    if (Test-Path $file) { (Get-Content -Raw $file).Trim() } else { '' }
}

function Newer([string]$latest, [string]$version) {
    $a = $null; $b = $null
    [version]::TryParse($latest, [ref]$a) -and [version]::TryParse($version, [ref]$b) -and $a -gt $b
}

function Components([bool]$force) {
    $machine = Machine
    $releases = Releases $force
    $list = foreach ($c in $Catalogue.components) {
        $version = Installed $c.id
        $release = $releases.releases.($c.id)
        $latest = if ($release) { [string]$release.version } else { '' }
        $broken = -not $version -and (Test-Path (Join-Path $Root "engines/$($c.id)"))
        [ordered]@{
            id = $c.id; name = $c.name; about = $c.about
            state = if ($version) { 'installed' } else { 'missing' }
            advice = if ($c.advice -eq 'gpu') { if ($machine.nvidia) { 'recommended' } else { 'not_needed' } } else { $c.advice }
            fresh = if (-not $version -or -not $latest) { '' } elseif (Newer $latest $version) { 'old' } else { 'fresh' }
            version = $version; latest = $latest
            action = if ($broken) { 'restore' } elseif ($version) { 'reinstall' } else { 'install' }
            updatable = [bool]($release -and $release.url)
            script = "door install $($c.id)"
            megabytes = if ($release -and $release.megabytes) { $release.megabytes } else { $c.megabytes }
        }
    }
    @{ components = @($list); machine = $machine.lines; checked = $releases.checked; release_error = $releases.error ?? '' }
}

function Install([string]$module) {
    $steps = 3
    $release = (Releases $false).releases.$module
    if (-not $release -or -not $release.url) { throw "no release of '$module' is known: set the release source and CHECK AGAIN" }
    $source = (Get-Content -Raw (Join-Path $Config 'settings.json') | ConvertFrom-Json).Releases.TrimEnd('/')
    $url = if ($release.url -match '^https?://') { $release.url } else { "$source/$($release.url)" }
    $temp = Join-Path $Root 'temp'
    New-Item -ItemType Directory -Force $temp | Out-Null
    $zip = Join-Path $temp "$module.zip"
    Tell "downloading $module $($release.version) from $url"
    $http = [System.Net.Http.HttpClient]::new()
    $answer = $http.GetAsync($url, [System.Net.Http.HttpCompletionOption]::ResponseHeadersRead).GetAwaiter().GetResult()
    $answer.EnsureSuccessStatusCode() | Out-Null
    $total = [long]($answer.Content.Headers.ContentLength ?? 0)
    $in = $answer.Content.ReadAsStream(); $out = [System.IO.File]::Create($zip)
    $buffer = [byte[]]::new(65536); $done = 0L; $clock = [Diagnostics.Stopwatch]::StartNew(); $told = 0
    try {
        while (($read = $in.Read($buffer, 0, $buffer.Length)) -gt 0) {
            $out.Write($buffer, 0, $read); $done += $read
            if (StopAsked) { Say @{ module = $module; outcome = 'stopped' }; Tell 'stopped'; exit 3 }
            if ($clock.ElapsedMilliseconds - $told -lt 250) { continue }
            $told = $clock.ElapsedMilliseconds
            $speed = [long]($done / [Math]::Max(0.001, $clock.Elapsed.TotalSeconds))
            Say @{ module = $module; step = 1; steps = $steps; label = 'скачивание'; item = "$module $($release.version)"
                   share = if ($total) { 0.9 * $done / $total } else { -1 }; bytes_done = $done; bytes_total = $total
                   speed = $speed; eta = if ($total -and $speed) { ($total - $done) / $speed } else { -1 } }
        }
    } finally { $out.Dispose(); $in.Dispose(); $http.Dispose() }
    Say @{ module = $module; step = 2; steps = $steps; label = 'распаковка'; share = 0.92 }
    $target = Join-Path $Root "engines/$module"
    if (Test-Path $target) { Remove-Item -Recurse -Force $target }
    [System.IO.Compression.ZipFile]::ExtractToDirectory($zip, $Root, $true)
    Remove-Item $zip
    if (-not $OnWindows) {
        Get-ChildItem -File (Join-Path $Root "engines/$module") | Where-Object { -not $_.Extension } | ForEach-Object {
            [System.IO.File]::SetUnixFileMode($_.FullName, [System.IO.UnixFileMode]'UserRead, UserWrite, UserExecute, GroupRead, GroupExecute, OtherRead, OtherExecute')
        }
    }
    Say @{ module = $module; step = 3; steps = $steps; label = 'проверка'; share = 0.97 }
    Set-Content (Join-Path $target 'version.txt') $release.version
    Tell "$module $($release.version) installed in $target"
    Say @{ module = $module; outcome = 'done' }
}

# A WAV file's format and where its samples are.
function WavOf([byte[]]$bytes) {
    $at = 12; $wav = @{}
    while ($at + 8 -le $bytes.Length) {
        $id = [Text.Encoding]::ASCII.GetString($bytes, $at, 4); $size = [BitConverter]::ToInt32($bytes, $at + 4)
        if ($id -eq 'fmt ') { $wav.format = $bytes[($at + 8)..($at + 23)]; $wav.rate = [BitConverter]::ToInt32($bytes, $at + 12); $wav.align = [BitConverter]::ToInt16($bytes, $at + 20) }
        if ($id -eq 'data') { $wav.data = $at + 8; $wav.size = [Math]::Min($size, $bytes.Length - $at - 8); break }
        $at += 8 + $size + ($size % 2)
    }
    $wav
}

function RunFiles([string[]]$files) {
    $engine = Join-Path $Root "engines/files/transcribe$Exe"
    $model = Join-Path $Root 'models/files/ggml-large-v3-turbo-q5_0.bin'
    if (-not (Test-Path $engine)) { throw 'the files engine is not installed: SETUP, "files"' }
    $ffmpeg = Join-Path $Root "engines/ffmpeg/ffmpeg$Exe"
    $n = 0
    foreach ($file in $files) {
        $n++
        $item = Get-Item -LiteralPath $file
        $key = [Convert]::ToHexString([Security.Cryptography.SHA1]::HashData([Text.Encoding]::UTF8.GetBytes("$($item.FullName)|$($item.Length)|$($item.LastWriteTimeUtc.Ticks)|$Chunk"))).Substring(0, 16)
        $dir = Join-Path $Root "runs/$key"
        New-Item -ItemType Directory -Force $dir | Out-Null
        $audio = Join-Path $dir 'audio.wav'
        if (-not (Test-Path $audio)) {
            if ($item.Extension -eq '.wav') { Copy-Item -LiteralPath $file $audio }
            elseif (Test-Path $ffmpeg) { & $ffmpeg -y -i $item.FullName -ar 16000 -ac 1 $audio 2>&1 | ForEach-Object { Tell $_ } }
            else { Say @{ file = $file; state = 'failed'; item = 'FFmpeg is not installed' }; continue }
        }
        $bytes = [IO.File]::ReadAllBytes($audio); $wav = WavOf $bytes
        $perChunk = $wav.rate * $wav.align * $Chunk
        $chunks = [Math]::Max(1, [Math]::Ceiling($wav.size / $perChunk))
        $texts = @()
        for ($i = 0; $i -lt $chunks; $i++) {
            $done = Join-Path $dir ('chunk-{0:000}.txt' -f $i)
            if (-not (Test-Path $done)) {
                if (StopAsked) { Say @{ file = $file; state = 'stopped' }; Say @{ outcome = 'stopped' }; exit 3 }
                Say @{ file = $file; state = 'recognising'; step = $i + 1; steps = $chunks; item = "$($i + 1) / $chunks"; share = (($n - 1) + $i / $chunks) / $files.Count }
                $length = [Math]::Min($perChunk, $wav.size - $i * $perChunk)
                $piece = Join-Path $dir 'piece.wav'
                $head = [byte[]]::new(44)
                [Text.Encoding]::ASCII.GetBytes('RIFF').CopyTo($head, 0); [BitConverter]::GetBytes([int](36 + $length)).CopyTo($head, 4)
                [Text.Encoding]::ASCII.GetBytes('WAVEfmt ').CopyTo($head, 8); [BitConverter]::GetBytes(16).CopyTo($head, 16)
                $wav.format.CopyTo($head, 20); [Text.Encoding]::ASCII.GetBytes('data').CopyTo($head, 36); [BitConverter]::GetBytes([int]$length).CopyTo($head, 40)
                [IO.File]::WriteAllBytes($piece, $head + $bytes[($wav.data + $i * $perChunk)..($wav.data + $i * $perChunk + $length - 1)])
                $text = (& $engine --model $model --backend cpu --language $Language --file $piece) -join ' '
                if ($LASTEXITCODE -ne 0) { throw "the files engine failed on $file, piece $($i + 1)" }
                # Written only once the piece is done, so a stopped run takes it up again here.
                Set-Content -LiteralPath $done $text.Trim()
                Tell "$($item.Name) $($i + 1)/$($chunks): $text"
            }
            $texts += (Get-Content -Raw -LiteralPath $done).Trim()
        }
        $heard = @($texts | Where-Object { $_ }).Count
        Say @{ file = $file; state = 'done'; score = [Math]::Round($heard / $chunks, 2); text = ($texts -join ' ').Trim()
               seconds = [Math]::Round($wav.size / ($wav.rate * $wav.align), 2); share = $n / $files.Count }
    }
    Say @{ outcome = 'done' }
}

switch ($Command) {
    'describe' { Say @{ version = $Version; inputs = $Catalogue.inputs; options = $Catalogue.options } }
    'components' { Say (Components $Refresh.IsPresent) }
    'install' {
        try { Install $Rest[0] }
        catch { Tell "install $($Rest[0]) failed: $($_.Exception.Message)"; Say @{ module = $Rest[0]; outcome = 'failed' }; exit 2 }
    }
    'run' {
        try { RunFiles $Rest }
        catch { Tell "run failed: $($_.Exception.Message)"; Say @{ outcome = 'failed' }; exit 2 }
    }
    default { Tell "unknown command: $Command"; exit 1 }
}
