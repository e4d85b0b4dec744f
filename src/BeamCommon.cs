/*
 * Holds the shared enums for demand types and selectable outputs, plus a helper that turns an
 * object graph into bytes and back with BinaryFormatter.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace BeamCommon.IData
{
  public enum TsTypeEnum { SMOOTH, ERRATIC, INTERMITTENT, LUMPY }

  public enum BeamWriteToEnum { ForecastUpperInterval, ForecastLowerInterval, TsType, MAPE, MAE, MASE, ModelInfo, Outliers }
}

namespace BeamCommon
{
  public static class BinarySerialization {
    /// <summary>
    /// Every type in the graph must be marked Serializable, as LinearModel is, and Deserialize
    /// returns a plain object that callers must cast.
    /// </summary>
    public static byte[] Serialize(object obj) {
      var ms = new MemoryStream();
      new BinaryFormatter().Serialize(ms, obj);
      return ms.ToArray();
    }

    public static object Deserialize(byte[] data) {
      return new BinaryFormatter().Deserialize(new MemoryStream(data));
    }
  }
}
