/*
 * Immutable pair of a CLR type and a name describing one value of a method; both are required and
 * checked for null.
 */
using System;


namespace YaRpc.Core
{
	public class YaRpcValueDefinition
	{
		private Type _type;
		private string _name;


		public YaRpcValueDefinition(Type type, string name)
		{
			if (type == null) throw new ArgumentNullException("type");
			if (name == null) throw new ArgumentNullException("name");

			_type = type;
			_name = name;
		}


		public Type Type
		{
			get
			{
				return _type;
			}
		}


		public string Name
		{
			get
			{
				return _name;
			}
		}
	}
}
