# OCR worker of the pot odds, hero nick and SharkScope readers (Windows PowerShell 5.1). Órbita
# starts it once with -Worker and keeps it running: each line on standard input is a JSON string
# with the path of a PNG; each reply is one line of Base64 of UTF-8 JSON, either the words
# [{Text,X,Y,Width,Height}] in image pixels or {"Error": "..."}. It ends when the input closes.
param([switch]$Worker)
$ErrorActionPreference = 'Stop'
# Windows PowerShell adds a Count property to arrays that ConvertTo-Json would write as
# {"value":[...],"Count":n} when a function returns them; the readers need plain arrays.
Remove-TypeData System.Array -ErrorAction SilentlyContinue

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
function Reply($value) {
    $json = ConvertTo-Json -InputObject $value -Depth 4 -Compress
    [Console]::Out.WriteLine([Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes($json)))
    [Console]::Out.Flush()
}
function Read-Words([string]$path) {
    $file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync((Resolve-Path -LiteralPath $path).Path)) ([Windows.Storage.StorageFile])
    $stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
    try {
        $decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
        $bitmap = Await ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
    } finally { $stream.Dispose() }
    $result = Await ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
    # A word list is always sent as an array, also when it holds one word or none.
    , @(foreach ($line in $result.Lines) {
        foreach ($word in $line.Words) {
            $box = $word.BoundingRect
            [pscustomobject]@{ Text = $word.Text; X = $box.X; Y = $box.Y; Width = $box.Width; Height = $box.Height }
        }
    })
}

$engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
while ($null -ne ($request = [Console]::In.ReadLine())) {
    try {
        if ($null -eq $engine) { throw 'Windows no tiene un idioma con reconocimiento de texto (OCR) instalado.' }
        Reply (Read-Words (ConvertFrom-Json $request))
    } catch { Reply @{ Error = $_.Exception.Message } }
}
