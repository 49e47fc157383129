/*
 * Holds a position as three doubles and a rotation as a WPF Media3D quaternion.
 */
using System.Windows.Media.Media3D;

namespace PathRecorder.Services.VisualizeConvert.Interface
{
	public class Visual3DPose
	{
		public double Tx { get; set; }
		public double Ty { get; set; }
		public double Tz { get; set; }
		public Quaternion Quat { get; set; }
	}
}
