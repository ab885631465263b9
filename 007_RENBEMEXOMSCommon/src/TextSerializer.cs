/*
 * Turns delimited text into objects. Each non-blank line is split and a new instance of the given
 * type is created. Every property tagged with ColumnUsageAttribute gets its column parsed by its
 * type's static Parse(string). Returns an ArrayList, or null for a null reader.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Xml.Serialization;

namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Summary description for TextSerializer.
	/// </summary>
	public class TextSerializer
	{
		Type type;
		ArrayList list;

		XmlSerializer x;
		public object Deserialize (TextReader textReader,Type type,string seperator)
		{
			if(textReader == null)
				return null;
			this.type = type;
			list = new ArrayList();
			string data;
			
			// Cache the properties so its better
			
			System.Reflection.PropertyInfo[] propInfo = type.GetProperties();
			while((data = textReader.ReadLine())!=null)
			{
				if(data.Trim()==String.Empty)
					continue;
				// Any character in the separator splits, so ",;" turns "1,2;3" into three fields.
				string[] data1 = data.Split(seperator.ToCharArray());
                object instance = Activator.CreateInstance(type);
								
				foreach(System.Reflection.PropertyInfo p in propInfo)
				{
					object[] attributes1 = p.GetCustomAttributes(true);
					foreach(object o in attributes1)
					{
						if(o is ColumnUsageAttribute)
						{
							int columnIndex = ((ColumnUsageAttribute)o).ColumnIndex;
							Type t = p.PropertyType; //t is your type

							// Types without a public Parse(string), such as string, give null here
							// and the Invoke below throws. A column index past the last field
							// throws IndexOutOfRangeException.
							MethodInfo mi = t.GetMethod("Parse",
								new Type[] {typeof(string)}); //parsing method

							object val = mi.Invoke(instance, new object[] {data1[columnIndex]});				
							if(p.CanWrite)
								p.SetValue(instance,val,null);
							break;
						}
					}

				}
				list.Add(instance);
			}
			return list;
		}
	}
}
