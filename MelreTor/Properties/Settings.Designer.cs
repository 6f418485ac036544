namespace MelreTor.Properties
{
	using System.CodeDom.Compiler;
	using System.Configuration;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;

	[CompilerGenerated]
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.3.0.0")]
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

		/// <summary>
		///  Gets or sets the application domain (smartservice365 or serviceprobono)
		/// </summary>
		[global::System.Configuration.UserScopedSettingAttribute]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("")]
		public string ApplicationDomain
		{
			get
			{
				return ((string)(this["ApplicationDomain"]));
			}
			set
			{
				this["ApplicationDomain"] = value;
			}
		}

		/// <summary>
		///  Gets or sets the company subdomain
		/// </summary>
		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("")]
		public string Subdomain
		{
			get
			{
				return ((string)(this["Subdomain"]));
			}
			set
			{
				this["Subdomain"] = value;
			}
		}

		public Settings()
		{
		}

		public static Settings Default => defaultInstance;
	}
}
