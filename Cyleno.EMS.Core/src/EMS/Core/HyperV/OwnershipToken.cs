using System;
using System.Collections.Generic;

namespace Cyleno.EMS.Core.HyperV
{
	/// <summary>
	/// Identifies host ownership by computer name, LSig and version; Empty is the no-owner value.
	/// </summary>
	public	sealed	class	OwnershipToken : IEquatable<OwnershipToken>
	{
		public	readonly	string		LSig;
		public	readonly	string		ComputerName;
		public	readonly	Version		VEversion;
		
		public	static	readonly	IEqualityComparer<OwnershipToken>	Comparer	=	new	EqualityComparer(); //	Инициализируем экземпляр

		private	struct	EqualityComparer : IEqualityComparer<OwnershipToken>
		{
			#region	//	IEqualityComparer<OwnershipToken> Members

			public	bool	Equals(OwnershipToken x, OwnershipToken y)
			{
				if (ReferenceEquals(x, y))
					return	true;

				// Empty never equals anything but itself, including another token built with the
				// same empty values.
				if (ReferenceEquals(x, null) || ReferenceEquals(x, Empty))
					return	false;

				if (ReferenceEquals(y, null) || ReferenceEquals(y, Empty))
					return	false;
				
				//	Если имя хоста совпадает и lsig совпадает, то возвращаем, что такие токены эквивалентны
				if (string.Equals(x.ComputerName, y.ComputerName, StringComparison.OrdinalIgnoreCase) && x.LSig == y.LSig)
					return	true;

				//	Если имя хоста совпадает, то нам надо проанализировать версии
				if (string.Equals(x.ComputerName, y.ComputerName, StringComparison.OrdinalIgnoreCase) && x.VEversion != y.VEversion)
					return	true;

				return	false;
			}	//	public	bool	Equals(OwnershipToken x, OwnershipToken y)

			public	int	GetHashCode(OwnershipToken token)
			{
				if (token == null)
					throw new	ArgumentNullException("token");

				//	Хеш экземпляра получается из хеша имени хоста без учёта регистра

				int	hash	=	StringComparer.OrdinalIgnoreCase.GetHashCode(token.ComputerName);

				return	hash;
			}	//	public	int	GetHashCode(OwnershipToken token)

			#endregion	//	#region	//	IEqualityComparer<OwnershipToken> Members
		}	//	private	struct	EqualityComparer : IEqualityComparer<OwnershipToken>

		/// <summary>
		/// Used only for Empty; the public constructor rejects blank values, so no other instance
		/// can hold them.
		/// </summary>
		private	OwnershipToken()
		{	//	Инициализируем экземпляр
			this.LSig			=	string.Empty;
			this.ComputerName	=	string.Empty;
			this.VEversion		=	new Version();
		}	//	private	OwnershipToken(), constructor

		public	OwnershipToken(string lsig, string computerName, Version veversion)
		{
			if (string.IsNullOrWhiteSpace(lsig))
				throw new ArgumentException("lsig");

			if (string.IsNullOrWhiteSpace(computerName))
				throw new ArgumentException("computerName");

			//	проверяем строку версии на пустоту
			if (string.IsNullOrWhiteSpace(veversion.ToString()))
				throw new ArgumentException("VEversion");

			this.LSig			=	lsig;
			this.ComputerName	=	computerName;
			this.VEversion		=	veversion;
		}	//	public	OwnershipToken(string lsig, string computerName, Version veversion)

		public	static	bool	operator	==(OwnershipToken x, OwnershipToken y)
		{	//	We use Equals to implement operator == for non-null references since we already worry about null references in Equals
			return Comparer.Equals(x, y);
		}	//	public	static	bool	operator	==(OwnershipToken x, OwnershipToken y)

		public	static	bool	operator	!=(OwnershipToken x, OwnershipToken y)
		{	//	We use Equals to implement operator != for non-null references since we already worry about null references in Equals
			return !Comparer.Equals(x, y);
		}	//	public	static	bool	operator	!=(OwnershipToken x, OwnershipToken y)

		/// <summary>
		/// Declared after Comparer; static field initializers run in text order, and the Empty
		/// constructor does not need Comparer.
		/// </summary>
		public	readonly	static	OwnershipToken	Empty	=	new	OwnershipToken();	//	Инициализируем экземпляр

		#region	//	IEquatable<OwnershipToken> Members

		//	Please override the Equals implementation from object with an implementation of IEquatable<T>.
		//	The Equals method from object currently allows a value from any type to be passed in.
		//	Collections may rely on the contract of IEquatable<T>.Equals to prevent items of the wrong type from being added to them.
		public	bool	Equals(OwnershipToken token)
		{	//	Реализация интерфейса
			return Comparer.Equals(token, this);
		}	//	public	bool	Equals(OwnershipToken token)

		public	override	bool	Equals(object token)
		{	//	Переопределение Object::Equals
			// The cast throws InvalidCastException when the argument is a non-token object.
			return Equals((OwnershipToken)token);
		}	//	public	override	bool	Equals(object token)

		#endregion	//	#region	//	IEquatable<OwnershipToken> Members

		public	override	int	GetHashCode()
		{	//	Переопределение вычисления хеша для текущего экземпляра
			// Empty uses the reference hash, matching Equals treating it as equal only to itself.
			if (ReferenceEquals(Empty, this))
			{
				return	base.GetHashCode();
			}

			return	Comparer.GetHashCode(this);
		}	//	public	override	int	GetHashCode()


		public	override	string	ToString()
		{
			return	ComputerName;
		}
	}		//	public	sealed	class	OwnershipToken
}
