& (Join-Path $PSScriptRoot "$env:APPSTALLO_MODULE.ps1")
