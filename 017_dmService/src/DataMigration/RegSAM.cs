namespace DataMigration
{
	/// <summary>
	/// Values are Windows registry access mask bits, so they can be combined with bitwise OR; Read,
	/// Write and AllAccess are already such combinations. The enum has no Flags attribute, so
	/// combined values print as numbers. The two WOW64 bits select the 32- or 64-bit registry view
	/// and only matter on 64-bit Windows.
	/// </summary>
	internal enum RegSAM
	{
		/// <summary>
		/// 允许应用程序查询注册表项中指定的值。
		/// </summary>
		QueryValue = 1,
		/// <summary>
		/// 允许应用程序要求在指定的注册表项中设置一个值。
		/// </summary>
		SetValue = 2,
		/// <summary>
		/// 允许应用程序创建注册表项的子项。
		/// </summary>
		CreateSubKey = 4,
		/// <summary>
		/// 允许应用程序枚举注册表项的子项。
		/// </summary>
		EnumerateSubKeys = 8,
		/// <summary>
		/// 允许应用程序在注册表项中请求更改通知。
		/// </summary>
		Notify = 0x10,
		/// <summary>
		/// 允许应用程序只能创建链接注册表项指向的另一个注册表项。
		/// </summary>
		CreateLink = 0x20,
		/// <summary>
		/// 允许应用程序在64位Windows上操作32位注册表视图。
		/// 如果在32位Windows上运行，此标志无效，应用程序将访问32位注册表视图。
		/// </summary>
		WOW64_32Key = 0x0200,
		/// <summary>
		/// 允许应用程序在64位Windows上操作64位注册表视图。
		/// 如果在32位Windows上运行，此标志无效，应用程序将访问32位注册表视图。
		/// </summary>
		WOW64_64Key = 0x0100,
		/// <summary>
		/// WOW64_32Key 与 WOW64_64Key 的组合。
		/// </summary>
		WOW64_Res = 0x0300,
		/// <summary>
		/// 包含标准权限 STANDARD_RIGHTS_READ、QueryValue、EnumerateSubKeys和Notify值。
		/// </summary>
		Read = 0x00020000 | QueryValue | EnumerateSubKeys | Notify,
		/// <summary>
		/// 包含标准权限 STANDARD_RIGHTS_WRITE、 SetValue 和 CreateSubKey 访问权限。
		/// </summary>
		Write = 0x00020000 | SetValue | CreateSubKey,
		/// <summary>
		/// 等价于 Read。
		/// </summary>
		Execute = Read,
		/// <summary>
		/// 包含与Microsoft Windows XP中的 KEY_ALL_ACCESS 相同的标准权限和访问权限。
		/// </summary>
		AllAccess = 0x000f0000 | Read | Write | CreateLink
	}
}
