namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Summary description for NameValuePair.
	/// </summary>
	public class NameValuePair
	{
		public NameValuePair()
		{}

		public NameValuePair(string name, object value)
		{
			m_Name=name;
			m_Value=value;
		}

		#region Properties
		string m_Name="";
		public string Name{get{return m_Name;}set{m_Name=value;}}
	
		object m_Value="";
		public object Value{get{return m_Value;}set{m_Value=value;}}


		
		#endregion Properties

		/// <summary>
		/// Overrides the ToString method to return the name of this nvpair.
		/// <returns>name</returns>
		/// </summary>
		public override string ToString()
		{
			return m_Name;
		}

	}
}
