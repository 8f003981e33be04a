namespace uarm.Usr
{
	/// <summary>
	/// Роль пользователя; роли, кроме Unknown, хранятся своими номерами
	/// </summary>
	public enum UserRole
	{
		Unknown = 0
	}
}
