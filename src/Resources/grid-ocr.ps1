# Reads the words of a schedule or final-table screenshot with the Windows OCR engine (Windows
# PowerShell 5.1) and writes them as one UTF-8 JSON object: { "words": [{Text,X,Y,Width,Height}],
# "width": <image width in pixels>, "detectedRoom": <room> }. Órbita picks the columns of the room
# itself (ReadRoom), so -Room only names the choice made there. Any failure ends with an error and
# a non-zero exit code.
param(
    [Parameter(Mandatory = $true)][string]$ImagePath,
    [ValidateSet('Auto', 'ACR', 'CoinPoker', 'PokerStars', 'Champions', 'FinalTable')][string]$Room = 'Auto'
)
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8

Add-Type -AssemblyName System.Runtime.WindowsRuntime
$null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
$null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
$null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]

# WinRT calls are asynchronous; AsTask turns each one into a task that can be waited on here.
$asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
    $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'
} | Select-Object -First 1
function Await($operation, [Type]$resultType) {
    $task = $asTask.MakeGenericMethod($resultType).Invoke($null, @($operation))
    $task.Wait() | Out-Null
    $task.Result
}

$file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync((Resolve-Path -LiteralPath $ImagePath).Path)) ([Windows.Storage.StorageFile])
$stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
try {
    $decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
    $bitmap = Await ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
} finally { $stream.Dispose() }

$engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
if ($null -eq $engine) { throw 'Windows no tiene un idioma con reconocimiento de texto (OCR) instalado.' }
$result = Await ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])

$words = @(foreach ($line in $result.Lines) {
    foreach ($word in $line.Words) {
        $box = $word.BoundingRect
        [pscustomobject]@{ Text = $word.Text; X = $box.X; Y = $box.Y; Width = $box.Width; Height = $box.Height }
    }
})
# detectedRoom is the room that the words name first (a window title or logo), one of
# ScheduleImport.RoomFormats; it is left out when they name none.
function New-OcrAnswer($words, $width) {
    $answer = @{ words = $words; width = $width }
    $named = [regex]::Match((@($words | ForEach-Object { $_.Text }) -join ' '), '(?<ACR>\bACR\b|Americas ?Cardroom)|(?<CoinPoker>Coin ?Poker)|(?<PokerStars>Poker ?Stars)|(?<Champions>\bChampions?\b)', 'IgnoreCase')
    if ($named.Success) { $answer.detectedRoom = @('ACR', 'CoinPoker', 'PokerStars', 'Champions' | Where-Object { $named.Groups[$_].Success })[0] }
    $answer
}
ConvertTo-Json -InputObject (New-OcrAnswer $words $bitmap.PixelWidth) -Depth 4 -Compress
