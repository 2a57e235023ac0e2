/*
 * Stand-in for the WScript.Shell COM object, compiled beside Setup.cs into the Mono build of Setup.exe
 * and Uninstall.exe. Mono has no COM: Type.GetTypeFromProgID throws there, and
 * Marshal.FinalReleaseComObject refuses any object that is not a COM object. These global types win
 * over Setup's using imports, so its Shortcut binds to them unchanged. A saved shortcut is a text
 * file holding the fields that Shortcut sets.
 */
using System.IO;
public class Type{
System.Type type;
public static Type GetTypeFromProgID(string progID){return progID=="WScript.Shell"?new Type{type=typeof(WshShell)}:null;}
public static implicit operator System.Type(Type t){return t==null?null:t.type;}
}
public static class Marshal{public static int FinalReleaseComObject(object o){return 0;}}
public class WshShell{public WshShortcut CreateShortcut(string path){return new WshShortcut{FullName=path};}}
public class WshShortcut{
public string FullName,TargetPath,WorkingDirectory,Description,IconLocation;
public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FullName)));File.WriteAllText(FullName,"TargetPath="+TargetPath+"\nWorkingDirectory="+WorkingDirectory+"\nDescription="+Description+"\nIconLocation="+IconLocation+"\n");}
}
