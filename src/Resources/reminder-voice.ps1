# Listens once to the default microphone with Windows speech recognition and prints what it heard
# as JSON for Órbita's reminders: {"Text":"..."} or {"Error":"..."}. Órbita reads the time and the
# reason from the text (ReminderRules.Parse) and stops this script after 18 seconds.
param([string]$Language = 'es')
$ErrorActionPreference = 'Stop'
# UTF-8 without a byte order mark, as Órbita reads standard output.
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
function Reply($value) { [Console]::Out.Write((ConvertTo-Json -Compress $value)) }
try {
    Add-Type -AssemblyName System.Speech
    # Any installed recognizer of the interface language will do (es-AR, es-ES, en-US, pt-BR...).
    $installed = [System.Speech.Recognition.SpeechRecognitionEngine]::InstalledRecognizers() | Where-Object { $_.Culture.TwoLetterISOLanguageName -eq $Language } | Select-Object -First 1
    if (-not $installed) { Reply @{ Error = "Windows no tiene reconocimiento de voz instalado para el idioma '$Language'." }; exit 0 }
    $engine = New-Object System.Speech.Recognition.SpeechRecognitionEngine $installed
    try {
        $engine.LoadGrammar((New-Object System.Speech.Recognition.DictationGrammar))
        $engine.SetInputToDefaultAudioDevice()
        $engine.InitialSilenceTimeout = [TimeSpan]::FromSeconds(6)
        $engine.EndSilenceTimeout = [TimeSpan]::FromSeconds(1.2)
        # The window promises up to 12 seconds of listening.
        $engine.BabbleTimeout = [TimeSpan]::FromSeconds(12)
        $result = $engine.Recognize([TimeSpan]::FromSeconds(12))
        if ($result -and $result.Text) { Reply @{ Text = $result.Text } }
        else { Reply @{ Error = 'No escuché ningún aviso. Volvé a intentarlo.' } }
    } finally { $engine.Dispose() }
} catch { Reply @{ Error = 'No se pudo usar el micrófono: ' + $_.Exception.Message } }
