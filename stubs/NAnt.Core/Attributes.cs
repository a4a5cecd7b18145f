// Stand-in for NAnt: the attributes that name a task, its attributes and its nested elements in a
//  build file.
using System;

namespace NAnt.Core.Attributes
{
	/// <summary>
	/// The element name of a task class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class TaskNameAttribute : Attribute
	{
		public TaskNameAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	/// <summary>
	/// The XML attribute name of a task property.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class TaskAttributeAttribute : Attribute
	{
		public TaskAttributeAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	/// <summary>
	/// The nested element name of a task property.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class BuildElementAttribute : Attribute
	{
		public BuildElementAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
