# Reads one image with the Windows 10+ OCR engine (Windows.Media.Ocr) in Turkish. Recognition.Read
# extracts this script and runs it with Windows PowerShell. It writes one
# <line text=".." x=".." y=".." w=".." h=".."/> per recognised line (pixels, invariant culture) to
# OutputPath; on failure it writes no XML and leaves a short message in OutputPath + ".error".
param([Parameter(Mandatory=$true)][string]$ImagePath, [Parameter(Mandatory=$true)][string]$OutputPath)
$ErrorActionPreference = 'Stop'
try {
    Add-Type -AssemblyName System.Runtime.WindowsRuntime
    $null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
    $null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
    $asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
    function Await($operation, [Type]$type) { $task = $asTask.MakeGenericMethod($type).Invoke($null, @($operation)); $task.Wait(); $task.Result }
    $language = New-Object Windows.Globalization.Language('tr')
    if (-not [Windows.Media.Ocr.OcrEngine]::IsLanguageSupported($language)) { throw 'Türkçe OCR dil paketi yüklü değil. Windows Ayarlar > Dil bölümünden Türkçe dilini ekleyin.' }
    $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage($language)
    $file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($ImagePath)) ([Windows.Storage.StorageFile])
    $stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
    $decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
    $bitmap = Await ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
    $result = Await ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
    $culture = [System.Globalization.CultureInfo]::InvariantCulture
    $xml = New-Object System.Xml.XmlDocument
    $root = $xml.AppendChild($xml.CreateElement('ocr'))
    foreach ($line in $result.Lines) {
        $boxes = $line.Words | ForEach-Object { $_.BoundingRect }
        $left = ($boxes | ForEach-Object { $_.X } | Measure-Object -Minimum).Minimum
        $top = ($boxes | ForEach-Object { $_.Y } | Measure-Object -Minimum).Minimum
        $right = ($boxes | ForEach-Object { $_.X + $_.Width } | Measure-Object -Maximum).Maximum
        $bottom = ($boxes | ForEach-Object { $_.Y + $_.Height } | Measure-Object -Maximum).Maximum
        $element = $root.AppendChild($xml.CreateElement('line'))
        $element.SetAttribute('text', $line.Text)
        $element.SetAttribute('x', ([double]$left).ToString($culture))
        $element.SetAttribute('y', ([double]$top).ToString($culture))
        $element.SetAttribute('w', ([double]($right - $left)).ToString($culture))
        $element.SetAttribute('h', ([double]($bottom - $top)).ToString($culture))
    }
    $xml.Save($OutputPath)
}
catch {
    [System.IO.File]::WriteAllText($OutputPath + '.error', 'Yerel metin tanıma çalışmadı: ' + $_.Exception.Message, [System.Text.Encoding]::UTF8)
}
