# Creates the .lnk of "New instance" (AppManagerWPF.NewAppInstance): it starts FlowVision with its own state folder (-configpath=).
param(
    [string]$OutputPath,
    [string]$LinkTargetPath,
    [string]$LinkWorkingDirectory,
    [string]$LinkTargetArguments
)
$shortcut = (New-Object -ComObject WScript.Shell).CreateShortcut($OutputPath)
$shortcut.TargetPath = $LinkTargetPath
$shortcut.WorkingDirectory = $LinkWorkingDirectory
$shortcut.Arguments = "-configpath=`"$LinkTargetArguments`""
$shortcut.Save()
