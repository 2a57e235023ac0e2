/*
 * Stand-in for the client ValsaNo.exe, which can't be had here, written from Setup's calls of it.
 * With no arguments it shows one small window and keeps the file ValsaNo\client.running under local
 * app data while it runs; with --quit (StopApp) it deletes that file, which the running client
 * watches and so closes, and exits; with --cleanup (Uninstall) it has no settings of its own to undo
 * and exits 0.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
internal static class ValsaNo{
[STAThread]static int Main(string[] args){string running=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ValsaNo","client.running");if(Array.IndexOf(args,"--cleanup")>=0)return 0;if(Array.IndexOf(args,"--quit")>=0){if(File.Exists(running))File.Delete(running);return 0;}Directory.CreateDirectory(Path.GetDirectoryName(running));File.WriteAllText(running,"");Form form=new Form{Text="ValsaNo",ClientSize=new Size(320,120)};Timer watch=new Timer{Interval=250,Enabled=true};watch.Tick+=(s,e)=>{if(!File.Exists(running))form.Close();};Application.Run(form);return 0;}
}
