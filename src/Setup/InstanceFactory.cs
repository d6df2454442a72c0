using System;
using System.Collections;
using System.Reflection;
using System.Xml;

namespace Setup
{
	/// <summary>
	/// Creates the instances that an XML configuration file lists:
	/// &lt;setup&gt;&lt;instance type="Namespace.Class"&gt;&lt;property name="Name"&gt;text&lt;/property&gt;...
	/// Each property's text is converted to the property's type.
	/// </summary>
	public class InstanceFactory
	{
		private ArrayList instances = new ArrayList ();

		public InstanceFactory (string file)
		{
			XmlDocument document = new XmlDocument ();
			document.Load (file);

			foreach (XmlElement xinstance in document.SelectNodes ("/setup/instance"))
				this.instances.Add (this.CreateInstance (xinstance));
		}

		private object CreateInstance (XmlElement xinstance)
		{
			Type type = Type.GetType (xinstance.GetAttribute ("type"), true);
			object instance = Activator.CreateInstance (type);

			foreach (XmlElement xproperty in xinstance.SelectNodes ("property"))
			{
				PropertyInfo property = type.GetProperty (xproperty.GetAttribute ("name"));
				property.SetValue (instance, Convert.ChangeType (xproperty.InnerText, property.PropertyType), null);
			}

			if (instance is InstanceFactoryAware)
				((InstanceFactoryAware) instance).InstanceFactory = this;

			return instance;
		}

		/// <summary>
		/// The configured instances of a type, in the order of the file.
		/// </summary>
		public object[] this [Type type]
		{
			get
			{
				ArrayList found = new ArrayList ();

				foreach (object instance in this.instances)
					if (type.IsInstanceOfType (instance))
						found.Add (instance);

				return found.ToArray ();
			}
		}
	}
}
