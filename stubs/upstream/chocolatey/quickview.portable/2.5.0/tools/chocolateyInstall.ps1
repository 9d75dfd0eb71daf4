Install-ChocolateyZipPackage -PackageName 'quickview.portable' -File "$PSScriptRoot\QuickView-2.5.0-win64.zip" -UnzipLocation "$PSScriptRoot"
