/*
 * Keeps registered controls anchored to a form's edges as the form resizes. addControl records a
 * control's left edge plus its width and height margins from the form. onResize then reapplies
 * those margins. A single lazily created instance, guarded by a lock, holds every registration,
 * and nothing removes one.
 */
using System.Drawing;
using System.Collections;
using System.Windows.Forms;

namespace ixtaNex
{
	public class LayoutHelper
	{
		private static LayoutHelper _inst=null;
		private static object _lock=new object();
		
		private ArrayList _ctl = new ArrayList();

		// stretchWidth: control is sized horizontally to parent
		// stretchHeight: control is sized vertically to parent
		public enum Behavior
		{
			stretchWidth,
			stretchHeight,
			stretchBoth,
			slideCtl
		}
		
		private LayoutHelper ()
		{			
		}
		
		public static LayoutHelper getInstance()
		{
			lock(_lock)
			{
				if(_inst == null)
				{
					_inst = new LayoutHelper();
				}
				return _inst;
			}
		}
		
		public void addControl(Form parent, Control ctl, Behavior behavior)
		{
			// Slot layout read back by onResize: [0] control, [1] left, [2] width margin, [3]
			// height margin, [4] behavior.
			object[] col = new object[5];
			col[0] = ctl;
			// Position is taken relative to the form's client area, as ctl.Left already is.
			col[1] = ctl.Left;
			col[2] = (parent.Width - ctl.Width);
			col[3] = (parent.Height - ctl.Height);
			col[4] = behavior;
			_ctl.Add(col);
		}

		/// <summary>
		/// Worked example: a form 800 wide and a control 700 wide give a margin of 100, so at 1000
		/// the control becomes 900. A slideCtl control 100 wide at x 650 has a margin of 700, so it
		/// moves to 650 + (300 - 100) = 850 and keeps its right gap.
		/// </summary>
		public void onResize(Form parent)
		{            
			for(int i=0; i<_ctl.Count; i++)
			{
				object[] col = (object[])_ctl[i];
				Control ctl = (Control)col[0];
				int lx= (int)col[1];
				int lw = (int)col[2];
				int lh = (int)col[3];
				Behavior behavior = (Behavior)col[4];
				
				if(behavior == Behavior.stretchWidth || behavior == Behavior.stretchBoth)
				{
					int width = parent.Width - lw;
					ctl.Width = width;
				}
				
				if(behavior == Behavior.stretchHeight || behavior == Behavior.stretchBoth)
				{
					int height = parent.Height - lh;
					ctl.Height = height;
				}
				
				if(behavior == Behavior.slideCtl)
				{
					int width = parent.Width - lw;
					int x= lx +(width -ctl.Width);
					moveTo(ctl, x);                    
				}
			}
		}
		
		private void moveTo(Control ctl, int newX)
		{
			Point p = ctl.Location;
			p.X = newX;
			ctl.Location = p;
		}
	}
}
