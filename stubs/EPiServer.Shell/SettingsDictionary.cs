/*
 * Stand-in for the CMS Shell's settings dictionary: a plain string-keyed dictionary of values.
 */
namespace EPiServer.Shell.ViewComposition;

using System.Collections.Generic;

public interface ISettingsDictionary : IDictionary<string, object?>
{
}

public class SettingsDictionary : Dictionary<string, object?>, ISettingsDictionary
{
}
