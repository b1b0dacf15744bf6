/*
 * Holds configuration key names as static string properties, each returning a literal identical to
 * its own property name, so callers look settings up by these names instead of typing the text
 * themselves.
 */
using System;

namespace BRIBERIX.Core.Helper.Configuration;

public class ConfigurationKeys
{
    /// <summary>
    /// Expression-bodied getters with no setter, so every read yields the same literal.
    /// </summary>
    public static String TENANT_URL         => "TENANT_URL";
    public static String EHUB_AGENT_VERSION_LOCK => "EHUB_AGENT_VERSION_LOCK";
    public static String TICKET_CC_PRINTER  => "TICKET_CC_PRINTER";
    public static String SCALE_INMOTION_REGEX => "SCALE_INMOTION_REGEX";
    public static String SCALE_REGEX        => "SCALE_REGEX";
    public static String DEFAULT_EMAIL      => "DEFAULT_EMAIL";
    public static String LOAD_LIMIT         => "LOAD_LIMIT";
    public static String GLOBAL_CONFIG      => "GLOBAL_CONFIG";
    public static String LOAD_CONSTRAINTS   => "LOAD_CONSTRAINTS";
    public static String BRIBERIX_CORE_WINDOWS_DESKTOP_APPSETTINGS  => "BRIBERIX_CORE_WINDOWS_DESKTOP_APPSETTINGS";
}
