using UnityEngine;

namespace App.Effects
{
	// A texture atlas cut into columns x rows cells, counted row by row from the top left cell.
	public sealed class UvGrid : CanObfusFull
	{
		private int columns;
		private int rows;
		
		public UvGrid (int columns, int rows)
		{
			this.columns = columns;
			this.rows = rows;
		}
		
		// the texture offset that shows the cell of this index
		public Vector2 GetCoord (int index)
		{
			int column = index % columns;
			int row = index / columns;
			return new Vector2((float)column / columns, 1f - (float)(row + 1) / rows);
		}
		
		public Vector2 OffsetOf (int index)
		{
			return GetCoord(index);
		}
	}
}
