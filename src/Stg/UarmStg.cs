using uarm.Cfg;

namespace uarm.Stg
{
	public static class UarmStg
	{
		/// <summary>
		/// Хранилище пользователей; null до вызова Init
		/// </summary>
		public static Storage Users { get; private set; }

		/// <summary>
		/// Открывает хранилище "usr" в папке UarmCfg.Directories.Common.UsrStg
		/// </summary>
		public static void Init()
		{
			Users = new Storage(UarmCfg.Directories.Common.UsrStg, "usr");
		}
	}
}
