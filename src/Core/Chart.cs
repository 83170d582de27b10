using System;
using System.Text;
using System.Windows;
using System.Globalization;

namespace Zalvovex.Core
{
	[Serializable]
	public struct Patch
	{
		public string Name { get; set; }
		public LabD50 Lab { get; set; }

		public Patch(string name, LabD50 lab)
			: this()
		{
			Name = name;
			Lab = lab;
		}

		/// <summary>
		/// name 是否帶有 * 表示無效的色塊
		/// </summary>
		public bool Valid
		{
			get
			{
				// A name starting with '*' marks an invalid patch; a patch with no name was never
				// assigned and is not valid either.
				return !string.IsNullOrEmpty(Name) && Name[0] != '*';
			}
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Name, Lab);
		}

		public override int GetHashCode() 
		{
			int hash = Name == null ? 1 : Name.GetHashCode();
			// The hash combines the name and the Lab value, matching Equals. A null name hashes to
			// 1.
			return (hash * 33) + Lab.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj is Patch)
			{
				Patch temp = (Patch)obj;
				if (string.Equals(temp.Name, Name))
					return temp.Lab.Equals(Lab);
				else
					return false;
			}
			else
			{
				return false;
			}
		}

		public static bool operator ==(Patch a, Patch b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(Patch a, Patch b)
		{
			return !a.Equals(b);
		}
	}

	[Serializable]
	public class Chart
	{
		/// <summary>
		/// The array is sized row by column at construction; Row and Column only bound ToString and
		/// can be changed independently afterwards.
		/// </summary>
		private  Patch[,] Patchs;
		public string Name { get; set; }
		/// <summary>
		/// 有效資料的行數
		/// </summary>
		public int Row { get; set; }
		/// <summary>
		/// 有效資料的列數
		/// </summary>
		public int Column { get; set; }
		public int ValidNumber { get; set; }

		public Chart(string name, int row, int column)
		{
			Name = name;
			Row = row;
			Column = column;
			Patchs = new Patch[row, column];
		}

		public Patch this[int row, int column]
		{
			get
			{
				return Patchs[row, column];
			}
			set
			{
				Patchs[row, column] = value;
			}
		}

		public override string ToString()
		{
			var str = new StringBuilder();
			str.AppendFormat("Name={0}, Rows={1}, Columns={2}\n", Name, Row, Column);
			for (int i = 0; i < Row; i++)
			{
				for (int j = 0; j < Column; j++)
				{
					// Each line prints indices padded to width 2, then the patch text.
					str.AppendFormat("[{0,2:D},{1,2:D}] {2}\n", i, j, Patchs[i, j]);
				}
			}
			return str.ToString();
		}
	}
}
