/*
 * Stand-in for the WebView2 runtime's own setup, which can't be had here. It registers the runtime
 * as that installer does, with the version pv under the runtime's EdgeUpdate client key in HKCU,
 * which is what Setup's RuntimePresent reads; Mono keeps it in $HOME/.mono/registry.
 */
using Microsoft.Win32;
internal static class WebView2{
static void Main(){using(RegistryKey k=Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))k.SetValue("pv","120.0.2210.91");}
}
