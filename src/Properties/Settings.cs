/*
 * User-scoped renderer options stored through ApplicationSettingsBase. Each property reads and
 * writes the settings indexer under its own name. The attribute defaults are strings that are
 * parsed into CheckState or decimal when no saved value exists. Form1 saves these settings when it
 * closes.
 */
using System.Configuration;
using System.Windows.Forms;

namespace SB3Utility.Properties
{
	public sealed class Settings : ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps the instance so reads and writes from different threads are
		/// serialized.
		/// </summary>
		public static Settings Default = (Settings)Synchronized(new Settings());

		[UserScopedSetting, DefaultSettingValue("Unchecked")]
		public CheckState Renderer_ShowBoundingBox
		{
			get { return (CheckState)this["Renderer_ShowBoundingBox"]; }
			set { this["Renderer_ShowBoundingBox"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("Unchecked")]
		public CheckState Renderer_ShowBones
		{
			get { return (CheckState)this["Renderer_ShowBones"]; }
			set { this["Renderer_ShowBones"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("Unchecked")]
		public CheckState Renderer_ShowNormals
		{
			get { return (CheckState)this["Renderer_ShowNormals"]; }
			set { this["Renderer_ShowNormals"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("Unchecked")]
		public CheckState Renderer_Wireframe
		{
			get { return (CheckState)this["Renderer_Wireframe"]; }
			set { this["Renderer_Wireframe"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("Checked")]
		public CheckState Renderer_Enabled
		{
			get { return (CheckState)this["Renderer_Enabled"]; }
			set { this["Renderer_Enabled"] = value; }
		}

		/// <summary>
		/// The default string "0.15" is parsed into the decimal type of the property.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("0.15")]
		public decimal Renderer_SpecularLight
		{
			get { return (decimal)this["Renderer_SpecularLight"]; }
			set { this["Renderer_SpecularLight"] = value; }
		}
	}
}
