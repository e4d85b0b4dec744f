using System;
using System.Collections.Generic;
using BeamTSL.BtsLearning;
using System.Linq;
using BeamCommon.IData;
using BeamCommon;
using BeamForecasting2;
using System.IO;
using BeamHierarchical;

namespace BeamTSE
{
  /// <remarks>The key functionality of this class is to invoke the operations required to learn from the provided data and return results. It takes a BtsLearningCls object
  /// as input and outputs a BtsResponseCls object. Methods work to extract data from the input object, construct a time series container, and apply various forecasting
  /// models for training and prediction. The BtsLearningGetObject method orchestrates the overall process by choosing appropriate forecasting algorithms based on the input
  /// parameters, training the selected model on the contained time series data, generating forecasts, and writing the results back to the input objects.</remarks>
  ///
  /// <summary>
  ///   The BtsLearningClass is responsible for training time series forecasting models using the provided data and parameters. It also stores the trained model for future use, and performs post-processing tasks such as calculating summary statistics.
  /// </summary>
  public class BtsLearningClass {
    #region BtsLearning

    #region Get Object

    /// <remarks>The returned BtsResponseCls object is marked as succeeded to indicate the success of the learning procedure.
    /// Exceptions should be handled appropriately based on the nature of the application using this class.</remarks>
    /// <param name="input">An instance of BtsLearningCls containing all necessary information for the learning procedure, such as the model info, data, and reconciliation node.</param>
    /// <returns>A BtsResponseCls object containing the status of the learning procedure.
    /// This includes whether or not the procedure was successful.</returns>
    /// <summary>
    /// 
    /// Trains the time series model and returns a response object.
    /// 
    /// </summary>
    public static BtsResponseCls BtsLearningGetObject(BtsLearningCls input) {

      var TSC = new TimeSeriesContainer(input, 0);

      IForecastHierarchical forecaster = null;
      switch (input.ReconciliationNodeID) {
        case 1: forecaster = new TopDownForecast(); break;
        default:
          // Bottom-up is chosen only when the node ID equals the node count and the container is a
          // line. Any other ID except 1 forecasts each series on its own.
          if (input.ReconciliationNodeID == input.Nodes.Count && TSC.IsLine()) {
            forecaster = new BottomUpForecast();
          } else {
            forecaster = new IndividualForecast();
          }
          break;
      }

      // Confidence is read from the first node only and turned into a fraction, e.g. 95 becomes
      // 0.95. An empty Nodes list throws here.
      double cnpct = input.Nodes.First().ConfidencePct / 100.0;

      if (!input.ForecastUpdate) {
        // Training and saving happen only on a full run. An update run restores the saved models
        // and forecasts without retraining.
        forecaster.Train(TSC, input.PeriodsNrForecast, true);
        Serialize(TSC, input.ModelSerializationPathFileName);
        forecaster.Forecast(TSC, input.PeriodsNrForecast, cnpct, TimeSeriesFilters.EMPTY,
                   CovariatesFilters.Skip(input.PeriodsNrObserved));
      } else {
        Deserialize(TSC, input.ModelSerializationPathFileName);
        forecaster.Forecast(TSC, input.PeriodsNrForecast, cnpct);
      }

      Score(TSC);
      WriteBack(TSC, forecaster.SeriesID);

      Summaries(input);

      return new BtsResponseCls() {
        Succeeded = true
      };
    }

    /// <summary>
    /// Must run before WriteBack, which copies MAE, MAPE and MASE from each forecast.
    /// </summary>
    static void Score(TimeSeriesContainer data) {
      foreach (TimeSeries ts in data.GetAllSeries()) {
        // Naive in-sample error is the mean absolute step between consecutive values, e.g. 2, 4, 7
        // gives steps 2 and 3, so 2.5. A single value gives 0, which later makes MASE NaN.
        double naive = ts.Values.Skip(1).Select((v, i) => Math.Abs(v - ts.Values[i])).DefaultIfEmpty().Average();
        foreach (ForecastSeries fs in ts.Forecasts.Values) {
          // Fitted value i is compared with observed value i, so Fitted must not be longer than
          // Values. An empty Fitted makes Average throw.
          var errors = fs.Fitted.Select((f, i) => Math.Abs(ts.Values[i] - f)).ToArray();
          double mae = errors.Average();
          fs.MAE = new List<double> { mae };
          // Periods with a zero actual are left out of MAPE. If every actual is zero, MAPE is NaN.
          fs.MAPE = new List<double> { Enumerable.Range(0, errors.Length).Where(i => ts.Values[i] != 0).Select(i => 100 * errors[i] / Math.Abs(ts.Values[i])).DefaultIfEmpty(double.NaN).Average() };
          fs.MASE = new List<double> { naive == 0 ? double.NaN : mae / naive };
        }
      }
    }

    static void Summaries(BtsLearningCls input) {

      double globalMASE = 0;
      int globalCounter = 0;

      foreach (NodeCls node in input.Nodes) {
        if (node.CovariateUsage == null) {
          node.CovariateUsage = new Dictionary<short, double>();
        }

        // Each series adds this share to every covariate it uses. For 4 series where a covariate
        // appears in 3, usage is 0.75. An empty TsList gives an infinite share and a NaN
        // SmoothPct.
        double share = 1.0 / node.TsList.Count;

        double localMASE = 0;
        int localCounter = 0;

        foreach (TsCls ts in node.TsList) {

          if (ts.MASE != null && ts.MASE.Count() > 0 && !double.IsNaN(ts.MASE[0])) {
            globalMASE += ts.MASE[0];
            localMASE += ts.MASE[0];
            globalCounter++;
            localCounter++;
          }

          // Unlike the sums above, this copies the first MASE even when it is NaN.
          if (ts.MASE != null && ts.MASE.Count() > 0) {
            ts.MASEoverall = ts.MASE[0];
          }

          if (ts.CovariatesID != null) {
            foreach (var cov in ts.CovariatesID) {
              double usage = 0.0;
              if (node.CovariateUsage.ContainsKey(cov.Key)) {
                usage = node.CovariateUsage[cov.Key];
              }
              usage += share;
              node.CovariateUsage[cov.Key] = usage;
            }
          }
        }
        node.SmoothPct = (double)node.TsList.Count(a => a.TStype == TsTypeEnum.SMOOTH) / node.TsList.Count;
      }
    }

    /// <summary>
    /// File layout is one record per series in GetAllSeries order: a 4-byte length, then the model
    /// bytes. Deserialize reads in the same order, so the series order must match between the two
    /// runs.
    /// </summary>
    static void Serialize(TimeSeriesContainer data, string filename) {
      using FileStream fs = filename != null ? new FileStream(filename, FileMode.Create) : null;

      foreach (TimeSeries ts in data.GetAllSeries()) {
        IModel model = ts.Model as IModel;
        if (model != null) {

          byte[] data2serialize = BinarySerialization.Serialize(model);

          if (filename != null) {
            fs.Write(IntToBytes(data2serialize.Length), 0, 4);
            fs.Write(data2serialize, 0, data2serialize.Length);
            // With a file, the model lives only on disk. Without one, it is kept in memory on the
            // original series.
            ts.Original.ModelParams = null;
          } else {
            ts.Original.ModelParams = data2serialize;
          }
        } else {
          throw new NullReferenceException("Model was null, please report this with the stack trace");
        }
      }
    }

    /// <summary>
    /// Little-endian, e.g. 300 becomes {44, 1, 0, 0}. BytesToInt reverses it.
    /// </summary>
    static byte[] IntToBytes(int value) {
      return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
    }

    static int BytesToInt(byte[] bytes) {
      return bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24);
    }

    /// <returns>The method doesn't return anything, hence it's a void method.
    /// The deserialized objects are restored into their original types and structures within the provided 'TimeSeriesContainer'.</returns>
    /// <exception cref="System.IO.IOException">Thrown when there is an I/O error while reading from the binary file (e.g., file not found, unable to open file for reading).</exception>
    /// <param name="data">A TimeSeriesContainer object whose series receive the deserialized models.</param>
    /// <param name="filename">The path and name of the file containing the serialized models. This file is expected to contain, for each series,
    /// a 4-byte integer giving the length of its serialized model, followed by the model itself.</param>
    /// <summary>
    /// 
    /// Deserializes the data in the specified file name and populates the specified TimeSeriesContainer with the deserialized data.
    /// 
    /// </summary>
    static void Deserialize(TimeSeriesContainer data, string filename) {
      using FileStream fs = filename != null && File.Exists(filename) ? new FileStream(filename, FileMode.Open, FileAccess.Read) : null;

      foreach (TimeSeries ts in data.GetAllSeries()) {

        byte[] modelBytes = null;
        if (fs != null) {
          byte[] lenbytes = new byte[4];
          // A file with fewer records than series makes ReadExactly throw.
          fs.ReadExactly(lenbytes, 0, 4);
          int length = BytesToInt(lenbytes);

          modelBytes = new byte[length];
          fs.ReadExactly(modelBytes, 0, length);
        }

        // In-memory params win over the file record. The record is still read above so the stream
        // stays aligned with the next series.
        if (ts.Original.ModelParams != null && ts.Original.ModelParams.Any()) {
          modelBytes = ts.Original.ModelParams;
        }

        if (modelBytes != null) {
          ts.Model = BinarySerialization.Deserialize(modelBytes);
        }
      }
    }

    static void WriteBack(TimeSeriesContainer container, int key) {
      // An empty EnabledOutputs list means every optional output is written. Otherwise only the
      // listed ones are written.
      bool writeAll = container.Original.EnabledOutputs.Any() == false;
      bool writeMAPE = writeAll;
      bool writeMAE = writeAll;
      bool writeMASE = writeAll;
      bool writeLowerInterval = writeAll;
      bool writeUpperInterval = writeAll;
      bool writeModelInfo = writeAll;
      bool writeOutliers = writeAll;
      bool writeTStype = writeAll;

      foreach (BeamWriteToEnum items in container.Original.EnabledOutputs) {
        switch (items) {
          case BeamWriteToEnum.ForecastUpperInterval:
            writeUpperInterval = true;
            break;
          case BeamWriteToEnum.ForecastLowerInterval:
            writeLowerInterval = true;
            break;
          case BeamWriteToEnum.TsType:
            writeTStype = true;
            break;
          case BeamWriteToEnum.MAPE:
            writeMAPE = true;
            break;
          case BeamWriteToEnum.MAE:
            writeMAE = true;
            break;
          case BeamWriteToEnum.MASE:
            writeMASE = true;
            break;
          case BeamWriteToEnum.ModelInfo:
            writeModelInfo = true;
            break;
          case BeamWriteToEnum.Outliers:
            writeOutliers = true;
            break;
        }
      }

      foreach (TimeSeries ts in container.GetAllSeries()) {
        ForecastSeries fs = ts.GetForecast(key);
        // Forecast values, warnings and active covariates are written whatever EnabledOutputs
        // holds.
        ts.Original.ForecastValues = fs.Forecasted.ToArray();

        IModel selectedModel = ts.Model as IModel;

        ts.Original.Warnings = (byte)selectedModel.Warnings;

        if (writeUpperInterval || writeLowerInterval) {
          var aux2 = fs.LowerConfidence.ToArray();
          if (writeLowerInterval) {
            ts.Original.IntervalLowerValues = aux2;
          }
          if (writeUpperInterval) {
            // Equal intervals share one array, so the copy is made only once.
            if (fs.LowerConfidence == fs.UpperConfidence) {
              ts.Original.IntervalUpperValues = aux2;
            } else {
              ts.Original.IntervalUpperValues = fs.UpperConfidence.ToArray();
            }
          }
        }

        if (writeMASE && fs.MASE != null) {
          ts.Original.MASE = fs.MASE.ToArray();
          if (ts.Original.MASE.Length > 0) {
            ts.Original.MASEoverall = ts.Original.MASE[0];
          }
        }

        if (writeMAE && fs.MAE != null) {
          ts.Original.MAE = fs.MAE.ToArray();
        }

        if (writeMAPE && fs.MAPE != null) {
          ts.Original.MAPE = fs.MAPE.ToArray();
        }

        if (writeTStype) {
          ts.Original.TStype = ts.TsType;
        }

        if (writeOutliers) {
          ts.Original.Outliers = ts.Outliers;
        }

        var idxs = ModelInfo.ActiveExternalCovariates(selectedModel);
        if (idxs != null) {
          // Each covariate is paired with its activity flag. The pairs stop at the shorter of the
          // two lists.
          var importantCovariates = ts.Covariates.Zip(idxs, (a, b) => {
            if (b) {
              return a;
            } else {
              return null;
            }
          }).Where(a => a != null);
          // Two active covariates with the same MasterID make ToDictionary throw.
          ts.Original.CovariatesID = importantCovariates.ToDictionary(a => (short)a.MasterID, b => b.ID);
        }
        if (writeModelInfo) {
          ts.Original.ModelInfo = ModelInfo.GetModelInfo(selectedModel);
        }
      }
    }
    #endregion

    #endregion
  }
}
