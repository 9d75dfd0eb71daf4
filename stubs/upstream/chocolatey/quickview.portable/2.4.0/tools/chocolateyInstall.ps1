Install-ChocolateyZipPackage -PackageName 'quickview.portable' -File "$PSScriptRoot\QuickView-2.4.0-win64.zip" -UnzipLocation "$PSScriptRoot"
