#!/usr/bin/env bash
# .NET Framework 4.7+ declares the WinForms section <System.Windows.Forms.ApplicationConfigurationSection>
# (where App.config sets DpiAwareness) in its machine.config; Mono 6.8's machine.config does not, and
# Mono then refuses the whole App.config. Declare it there too, once. Run as root.
set -euo pipefail
section='<section name="System.Windows.Forms.ApplicationConfigurationSection" type="System.Configuration.NameValueSectionHandler, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" allowExeDefinition="MachineToApplication" requirePermission="false" />'
for config in /etc/mono/4.0/machine.config /etc/mono/4.5/machine.config; do
    [ -f "$config" ] || continue
    grep -q 'System.Windows.Forms.ApplicationConfigurationSection' "$config" || sed -i "0,/<configSections>/s||<configSections>\n\t\t$section|" "$config"
done
