/*
 * Declares an internal attribute whose single string constructor argument is ignored.
 */
using System;

namespace App.Effects {
	internal class AssemblyInfoAttribute : Attribute {
		public AssemblyInfoAttribute(string str) {}
	}
}
