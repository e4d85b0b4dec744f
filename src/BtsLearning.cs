/*
 * Plain data classes for the learning request: nodes holding series with their covariates, run
 * settings, and fields where results are written back onto the same objects.
 */
using System.Collections.Generic;
using BeamCommon.IData;

namespace BeamTSL.BtsLearning
{
  public class BtsLearningCls {
    public List<NodeCls> Nodes = new List<NodeCls>();
    public int ReconciliationNodeID;
    /// <summary>
    /// IndividualForecast starts forecasting at this period when no covariate filter is given.
    /// </summary>
    public int PeriodsNrObserved;
    public int PeriodsNrForecast;
    public bool ForecastUpdate;
    public string ModelSerializationPathFileName;
    public List<BeamWriteToEnum> EnabledOutputs = new List<BeamWriteToEnum>();
  }

  public class BtsResponseCls {
    public bool Succeeded;
  }

  public class NodeCls {
    public double ConfidencePct;
    public List<TsCls> TsList = new List<TsCls>();
    /// <summary>
    /// The tests key this by covariate MasterID, with the share of the node's series that use that
    /// covariate.
    /// </summary>
    public Dictionary<short, double> CovariateUsage;
    public double SmoothPct;
  }

  public class TsCls {
    public double[] Values;
    public List<CovariateCls> Covariates = new List<CovariateCls>();
    public byte[] ModelParams;
    public double[] ForecastValues, IntervalLowerValues, IntervalUpperValues, MASE, MAE, MAPE;
    public double MASEoverall;
    public byte Warnings;
    public TsTypeEnum TStype;
    public int[] Outliers;
    public string ModelInfo;
    /// <summary>
    /// The tests expect a map from the MasterID of each chosen covariate to its ID.
    /// </summary>
    public Dictionary<short, int> CovariatesID;
  }

  public class CovariateCls {
    public int MasterID;
    public int ID;
    public double[] Values;
  }
}
