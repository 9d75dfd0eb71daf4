Install-ChocolateyPackage -PackageName 'quickview' -FileType 'exe' -Url64bit 'https://github.com/alphasoft/quickview/releases/download/v2.5.0/QuickView-2.5.0-setup.exe' -SilentArgs '/VERYSILENT'
