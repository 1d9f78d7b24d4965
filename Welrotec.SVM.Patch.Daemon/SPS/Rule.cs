/*
 * Defines the rule base type and the leaf rules that each render as one XML-like element from
 * ToString. The elements use the bar, lar and msiar prefixes and put attribute values through
 * Attr. The registry rules normalize their key in the constructor through SimplifyRegistryKey, so
 * building one can throw NotSupportedException. The callers in TestableDetails catch that
 * exception and skip the rule.
 */
using System;

namespace Welrotec.SVM.Patch.Daemon.SPS {
	public abstract class Rule {
		/// <summary>
		/// When htmlDecode is set, the input is decoded first, so text that is already
		/// entity-encoded is not encoded twice. HtmlAttributeEncode then escapes quotes, ampersands
		/// and angle brackets so the value fits inside a double-quoted attribute.
		/// </summary>
		protected static string Attr(string str, bool htmlDecode = false) {
			if (htmlDecode) {
				str = System.Web.HttpUtility.HtmlDecode(str);
			}
			return System.Web.HttpUtility.HtmlAttributeEncode(str);
		}

		protected static string Attr(object obj, bool htmlDecode = false) {
			// Formats any value, such as a Comparison or a Version, through its ToString. The
			// value must not be null, because calling ToString on null throws.
			return Attr(obj.ToString(), htmlDecode);
		}

		/// <summary>
		/// Returns a subkey relative to HKEY_LOCAL_MACHINE. For example, "HKCR\.txt" first becomes
		/// "HKEY_LOCAL_MACHINE\Software\Classes\.txt" and is then stripped to
		/// "Software\Classes\.txt". The HKCR and HKEY_CLASSES_ROOT checks are case-sensitive, while
		/// the HKLM checks ignore case.
		/// </summary>
		protected static string SimplifyRegistryKey(string key) {
			if (key.StartsWith("HKEY_CLASSES_ROOT\\") || key.StartsWith("HKCR\\")) {
				key = key.Replace(key.Substring(0, key.IndexOf('\\')), "HKEY_LOCAL_MACHINE\\Software\\Classes");
			}
			if (key.StartsWith("HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase) ||
				key.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase)) {
				key = key.Substring(key.IndexOf('\\') + 1);
			}
			// Any other full hive name, or an HKCU or HKU prefix, is rejected. A key with no hive
			// prefix passes through unchanged and is treated as an HKLM subkey.
			if (key.StartsWith("HKEY_") || key.StartsWith("HKCU\\") || key.StartsWith("HKU\\")) {
				throw new NotSupportedException("Registry hive " + key.Substring(0, key.IndexOf('\\')) + " not supported; key must be in HKEY_LOCAL_MACHINE.");
			}
			return key;
		}
	}

	#region System rules
	class ProcessorRule : Rule {
		public ProcessorArchitecture Architecture;

		public override string ToString() {
			// The enum is written as its integer value, not its name.
			return $"<bar:Processor Architecture=\"{(int) Architecture}\"/>";
		}
	}

	class WmiRule : Rule {
		public string Namespace;
		public string Query;

		public WmiRule(string @namespace, string query) {
			Namespace = @namespace;
			Query = query;
		}

		public override string ToString() {
			return $"<bar:WmiQuery Namespace=\"{Attr(Namespace)}\" WqlQuery=\"{Attr(Query)}\"/>";
		}
	}
	#endregion

	#region Installable rules
	#pragma warning disable 659
	/// <summary>
	/// Compares the version of the file at Path against Version using Comparison.
	/// </summary>
	class FileVersionRule : Rule {
		string Path;
		Comparison Comparison;
		Version Version;

		public FileVersionRule(string path, Comparison comparison, Version version) {
			Path = path;
			Comparison = comparison;
			Version = version;
		}

		public override string ToString() {
			return $"<bar:FileVersion Path=\"{Attr(Path)}\" Comparison=\"{Attr(Comparison)}\" Version=\"{Attr(Version)}\"/>";
		}
	}
	#pragma warning restore 659

	#pragma warning disable 659
	/// <summary>
	/// Same as FileVersionRule, with an added Csidl attribute that names a Windows special folder.
	/// </summary>
	class FileVersionCsidlRule : Rule {
		string Path;
		Comparison Comparison;
		Version Version;
		int Csidl;

		public FileVersionCsidlRule(string path, Comparison comparison, Version version, int csidl) {
			Path = path;
			Comparison = comparison;
			Version = version;
			Csidl = csidl;
		}

		public override string ToString() {
			return $"<bar:FileVersion Csidl=\"{Attr(Csidl)}\" Path=\"{Attr(Path)}\" Comparison=\"{Attr(Comparison)}\" Version=\"{Attr(Version)}\"/>";
		}
	}
	#pragma warning restore 659

	#pragma warning disable 659
	class FileVersionRegszRule : Rule {
		internal string Key;
		string Value;
		bool? Is64;
		string Path;
		Comparison Comparison;
		Version Version;

		public FileVersionRegszRule(string path, string key, string value, bool? is64, Comparison comparison, Version version) {
			Path = path;
			Comparison = comparison;
			Version = version;
			Key = SimplifyRegistryKey(key);
			Value = value;
			Is64 = is64;
		}

		public override string ToString() {
			// Key is always the literal HKEY_LOCAL_MACHINE, because the constructor already
			// stripped the hive from Subkey. RegType32 is written only when Is64 has a value, and
			// it is inverted: Is64 true gives "false" and Is64 false gives "true".
			return $"<bar:FileVersionPrependRegSz Key=\"HKEY_LOCAL_MACHINE\" {(Is64 != null ? $"RegType32=\"{(!Is64).ToString().ToLower()}\" " : "")}Subkey=\"{Attr(Key)}\" Value=\"{Attr(Value)}\" Path=\"{Attr(Path)}\" Comparison=\"{Attr(Comparison)}\" Version=\"{Attr(Version)}\"/>";
		}
	}
	#pragma warning restore 659

	#pragma warning disable 659
	class RegSzToVersionRule : Rule {
		internal string Key;
		string Value;
		bool? Is64;
		Comparison Comparison;
		Version Version;

		public RegSzToVersionRule(string key, string value, bool? is64, Comparison comparison, Version version) {
			Comparison = comparison;
			Version = version;
			Key = SimplifyRegistryKey(key);
			Value = value;
			Is64 = is64;
		}

		public override string ToString() {
			// Compares the registry string itself as a version, so there is no Path, and the
			// version goes into the Data attribute.
			return $"<bar:RegSzToVersion Key=\"HKEY_LOCAL_MACHINE\" {(Is64 != null ? $"RegType32=\"{(!Is64).ToString().ToLower()}\" " : "")}Subkey=\"{Attr(Key)}\" Value=\"{Attr(Value)}\" Comparison=\"{Attr(Comparison)}\" Data=\"{Attr(Version)}\"/>";
		}
	}
	#pragma warning restore 659
	#endregion

	#region Installed rules
	class InstalledOnceRule : Rule {
		public override string ToString() {
			return "<bar:InstalledOnce/>";
		}
	}
	#endregion

	#region Logical operators
	class TrueRule : Rule {
		public override string ToString() {
			return "<lar:True/>";
		}
	}

	class FalseRule : Rule {
		public override string ToString() {
			return "<lar:False/>";
		}
	}

	class NotRule : Rule {
		public Rule Child;

		public override string ToString() {
			// A missing child renders as nothing. Inside an And or Or parent it then adds no text,
			// although it still counts as a child.
			if (Child == null)
				return "";
			return $"<lar:Not>{Child}</lar:Not>";
		}
	}
	#endregion

	#region Windows Installer rules
	/// <summary>
	/// The Windows Installer rules take no attributes and render as fixed elements.
	/// </summary>
	class MsiApplicationInstallableRule : Rule {
		public override string ToString() {
			return "<msiar:MsiApplicationInstallable/>";
		}
	}

	class MsiApplicationInstalledRule : Rule {
		public override string ToString() {
			return "<msiar:MsiApplicationInstalled/>";
		}
	}

	class MsiApplicationSupersededRule : Rule {
		public override string ToString() {
			return "<msiar:MsiApplicationSuperseded/>";
		}
	}

	class MsiPatchInstallableRule : Rule {
		public override string ToString() {
			return "<msiar:MsiPatchInstallable/>";
		}
	}

	class MsiPatchInstalledRule : Rule {
		public override string ToString() {
			return "<msiar:MsiPatchInstalled/>";
		}
	}

	class MsiPatchSupersededRule : Rule {
		public override string ToString() {
			return "<msiar:MsiPatchSuperseded/>";
		}
	}
	#endregion
}
