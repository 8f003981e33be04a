using System;
using System.IO;

namespace uarm.Cfg
{
	public static class UarmCfg
	{
		public static class Directories
		{
			public static class Common
			{
				/// <summary>
				/// Папка хранилища пользователей; задаётся вызывающей программой
				/// </summary>
				public static string UsrStg { get; set; } = Path.Combine(AppContext.BaseDirectory, "UsrStg");
			}
		}
	}
}
