/*
 * Helpers for duct connection that find or load duct families, check whether two connectors agree
 * in shape, size or direction, and join ducts, flexible ducts and family instances at connectors
 * whose origins coincide. The two family lookups first scan the project for a symbol whose family
 * name contains the given text and load an .rfa file from the product family folder only when none
 * is found. That load is wrapped in a sub-transaction, so callers must already have a transaction
 * open on the document. The connect, transition and resize helpers change the model directly and
 * start no transaction of their own.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;

using WelviVio.LIB;
using WelviVio.Revit;
using WelviVio.FamilyLibDataManager;

using Autodesk.Revit.DB.Mechanical;

namespace WelviVio.HVAC
{
    /// <summary>
    /// 风管连接。
    /// </summary>
    public partial class HYDuctConnect
    {
        /// <summary>
        /// 加载名称为“o”的族，类型名称为“s”
        /// </summary>
        /// <param name="o">族名称</param>
        /// <param name="s">类型名称</param>
        /// <param name="t">项目文档</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Autodesk.Revit.DB.FamilySymbol FindOrLoadFamilySymbol(string o, string s, Autodesk.Revit.DB.Document t)
        {
            Autodesk.Revit.DB.FamilySymbol symbol;
            // Stays null unless a project symbol matches or the load below yields one; null is
            // also returned when the load throws.
            Autodesk.Revit.DB.FamilySymbol result = null;
            // 在项目中寻找族
            foreach (Autodesk.Revit.DB.Element element in HYElementFilter.GetElementsOfType(t, typeof(Autodesk.Revit.DB.FamilySymbol), Autodesk.Revit.DB.BuiltInCategory.OST_DuctAccessory))
            {
                // The name test is a substring match and the loop has no break, so with several
                // matching duct-accessory families the last one enumerated wins.
                if ((element as Autodesk.Revit.DB.FamilySymbol).Family.Name.Contains(o) == true)
                {
                    result = element as Autodesk.Revit.DB.FamilySymbol;
                }
            }
            // 如果族管理器中没有该族
            if (result == null)
            {
                Autodesk.Revit.DB.SubTransaction subTransaction = null;
                try
                {
                    // 展开path
                    string target = Path.Combine(Product.FamilyLocation,
                        RevitVersion.GetVersionNumber(t), "风管连接件", o + ".rfa");
                    subTransaction = new Autodesk.Revit.DB.SubTransaction(t);
                    subTransaction.Start();
                    // 添加族
                    t.LoadFamilySymbol(target, s, out symbol);
                    result = symbol;
                    subTransaction.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception is swallowed here. result keeps whatever it held before the
                    // failure, which is null when the load itself threw.
                    ex.ToString();
                }
                finally
                {
                    if (subTransaction != null)
                    {
                        // Rolls back whenever Commit was not reached, for example after an
                        // exception thrown between Start and Commit.
                        if (subTransaction.GetStatus() != Autodesk.Revit.DB.TransactionStatus.Committed)
                            subTransaction.RollBack();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 累加参数A1、A2、A3的值
        /// </summary>
        /// <param name="fi"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private double GetTotalParameterValue(Autodesk.Revit.DB.FamilyInstance fi)
        {
            // Missing parameters count as zero, so an instance with none of A1, A2 or A3 returns
            // 0.0. Values are summed in Revit internal units as returned by AsDouble.
            double sizes = 0.0;
            Autodesk.Revit.DB.Parameter size1 = fi.GetParameter("A1");
            if (size1 != null)
            {
                sizes += size1.AsDouble();
            }

            Autodesk.Revit.DB.Parameter size2 = fi.GetParameter("A2");
            if (size2 != null)
            {
                sizes += size2.AsDouble();
            }

            Autodesk.Revit.DB.Parameter size3 = fi.GetParameter("A3");
            if (size3 != null)
            {
                sizes += size3.AsDouble();
            }
            return sizes;
        }

        /// <summary>
        /// 风管连接方向检查，返回true表示一致
        /// </summary>
        /// <param name="connectorA"></param>
        /// <param name="connector2"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AreConnectorsAligned(Autodesk.Revit.DB.Connector connectorA, Autodesk.Revit.DB.Connector connector2)
        {
            bool result = false;
            // Only the Z axes of the connector coordinate systems are compared. For a connector
            // this axis points out of the element it belongs to.
            var baseA = connectorA.CoordinateSystem.BasisZ;
            var base2 = connector2.CoordinateSystem.BasisZ;
            double angle = baseA.AngleTo(base2);
            //垂直判断
            if (Math.Abs(angle - Math.PI / 2.0) < 0.001)
            {
                // connectorA's owner must be a FamilyInstance with a point location; otherwise
                // this line throws.
                var locationPoint = (connectorA.Owner as Autodesk.Revit.DB.FamilyInstance).Location as Autodesk.Revit.DB.LocationPoint;
                var point = locationPoint.Point;
                double distanceA = connectorA.Origin.DistanceTo(connector2.Origin);
                double distance2 = connector2.Origin.DistanceTo(point);
                // True only when the two connectors are closer to each other than connector2 is to
                // the insertion point of connectorA's owner.
                if (distanceA < distance2)
                {
                    result = true;
                }
            }
            else if (Math.Abs(angle - Math.PI) < 0.001)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// 风管连接件连接类型判断
        /// </summary>
        /// <param name="connectorA"></param>
        /// <param name="connectorB"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AreShapesMatching(Autodesk.Revit.DB.Connector connectorA, Autodesk.Revit.DB.Connector connectorB)
        {
            bool flag = true;
            if (connectorA.Shape != connectorB.Shape)
            {
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// 风管连接件连接尺寸检查
        /// </summary>
        /// <param name="connectorA"></param>
        /// <param name="connector2"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AreConnectorSizesMatching(Autodesk.Revit.DB.Connector connectorA, Autodesk.Revit.DB.Connector connector2)
        {
            bool result = true;
            // A shape mismatch fails at once. Shapes other than rectangular, oval or round pass as
            // soon as both shapes agree.
            if (connectorA.Shape != connector2.Shape)
            {
                result = false;
            }
            else if (connectorA.Shape == ConnectorSharp.Rect || connectorA.Shape == ConnectorSharp.Oval)
            {
                //展开宽、高值
                if (connectorA.Width != connector2.Width || connectorA.Height != connector2.Height)
                {
                    result = false;
                }
            }
            else if (connectorA.Shape == ConnectorSharp.Round)
            {
                //展开半径值
                if (connectorA.Radius != connector2.Radius)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// 加载名称为“FamilyName”的族，返回其第一个类型
        /// </summary>
        /// <param name="FamilyName">族名称</param>
        /// <param name="doc">项目文档</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Autodesk.Revit.DB.FamilySymbol FindOrLoadFirstSymbol(string FamilyName, Autodesk.Revit.DB.Document doc)
        {
            Autodesk.Revit.DB.FamilySymbol result = null;
            // 在项目中寻找族
            foreach (Autodesk.Revit.DB.Element i in HYElementFilter.GetElementsOfType(doc, typeof(Autodesk.Revit.DB.FamilySymbol), Autodesk.Revit.DB.BuiltInCategory.OST_DuctFitting))
            {
                if ((i as Autodesk.Revit.DB.FamilySymbol).Family.Name.Contains(FamilyName) == true)
                {
                    result = i as Autodesk.Revit.DB.FamilySymbol;
                }
            }
            // 如果族管理器中没有该族
            if (result == null)
            {
                Autodesk.Revit.DB.Family family = null;
                Autodesk.Revit.DB.SubTransaction transaction = null;
                try
                {
                    // 展开path
                    string path = Path.Combine(Product.FamilyLocation, RevitVersion.GetVersionNumber(doc), "风管末端", FamilyName + ".rfa");
                    transaction = new Autodesk.Revit.DB.SubTransaction(doc);
                    transaction.Start();
                    // 添加族
                    doc.LoadFamily(path, out family);
                    transaction.Commit();
                }
                catch (Exception error)
                {
                    error.ToString();
                }
                finally
                {
                    if (transaction != null)
                    {
                        if (transaction.GetStatus() != Autodesk.Revit.DB.TransactionStatus.Committed)
                            transaction.RollBack();
                    }
                }
                if (family != null)
                {
                    // Only the first symbol enumerated from the loaded family is returned.
                    foreach (Autodesk.Revit.DB.FamilySymbol symbol in family.GetSymbols())
                    {
                        result = symbol;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 变径连接，在两根风管重合的端点处创建变径管件
        /// </summary>
        /// <param name="ownerDuct">主风管</param>
        /// <param name="duct">从风管</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Autodesk.Revit.DB.FamilyInstance CreateTransitionBetweenDucts(Autodesk.Revit.DB.Mechanical.Duct ownerDuct, Autodesk.Revit.DB.Mechanical.Duct duct)
        {
            // 获取文档
            Autodesk.Revit.DB.Document doc = ownerDuct.Document;
            // Every connector pair is tested, and the first pair with nearly equal origins
            // produces the transition. If no ends coincide, nothing is created and null is
            // returned.
            foreach (Autodesk.Revit.DB.Connector aCon in ownerDuct.ConnectorManager.Connectors)
            {
                foreach (Autodesk.Revit.DB.Connector bCon in duct.ConnectorManager.Connectors)
                {
                    if (aCon.Origin.IsAlmostEqualTo(bCon.Origin)) //找到两个位置相同的连接件
                    {
                        return doc.Create.NewTransitionFitting(aCon, bCon);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 将族实例的第一个未使用连接件连接到指定连接件，不返回任何参数，直接连接好。
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="baseConnector"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectFirstUnusedConnector(Autodesk.Revit.DB.FamilyInstance owner, Autodesk.Revit.DB.Connector baseConnector)
        {
            // Only the first unused connector enumerated is joined, with no check of position or
            // shape. An instance with no unused connectors is left unchanged.
            foreach (Autodesk.Revit.DB.Connector connector in owner.MEPModel.ConnectorManager.UnusedConnectors)
            {
                connector.ConnectTo(baseConnector);
                break;
            }
        }

        /// <summary>
        /// 调整风管尺寸以符合连接条件
        /// </summary>
        /// <param name="duct"></param>
        /// <param name="baseConnector"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ApplyConnectorSizeToDuct(ref Autodesk.Revit.DB.Mechanical.Duct duct, Autodesk.Revit.DB.Connector baseConnector)
        {
            // Every connector of the duct is resized to baseConnector's size, which resizes the
            // duct itself.
            foreach (Autodesk.Revit.DB.Connector con in duct.ConnectorManager.Connectors)
            {
                // If a shape mismatch is found on a later connector, the earlier connectors keep
                // the size already written to them before false is returned.
                if (con.Shape != baseConnector.Shape)
                {
                    return false;
                }
                if (baseConnector.Shape == ConnectorSharp.Round)
                {
                    con.Radius = baseConnector.Radius;
                }
                else if (baseConnector.Shape == ConnectorSharp.Rect || baseConnector.Shape == ConnectorSharp.Oval)
                {
                    con.Width = baseConnector.Width;
                    con.Height = baseConnector.Height;
                }
            }
            return true;
        }

        /// <summary>
        /// 风管与族连接
        /// </summary>
        /// <param name="ownerFam"></param>
        /// <param name="duct"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectDuctToElement(Autodesk.Revit.DB.FamilyInstance ownerFam, Autodesk.Revit.DB.Mechanical.Duct duct)
        {
            var hc = new ConnectHelper();

            // At most one connection is made: the first duct end whose origin coincides with an
            // HVAC connector of the family. Neither side's connected state is checked.
            var _ductCons = hc.GetDuctConnectorEnd(duct);
            var _famCons = hc.GetHYElementConnector(ownerFam, Autodesk.Revit.DB.Domain.DomainHvac);

            bool connect = false;
            foreach (var dc in _ductCons)
            {
                //选择位置相同的接头
                foreach (var fc in _famCons)
                {
                    if (dc.Origin.IsAlmostEqualTo(fc.Origin))
                    {
                        dc.ConnectTo(fc);
                        connect = true;
                        break;
                    }
                }
                if (connect)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 软风管连接，返回任何软风管与接口不能连接的剩余接口
        /// </summary>
        /// <param name="ownerFam"></param>
        /// <param name="ductElem"></param>
        /// <returns> 任何软风管与接口不能连接的剩余接口 </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Autodesk.Revit.DB.Connector ConnectFlexDuctAndGetUnmatched(Autodesk.Revit.DB.FamilyInstance ownerFam, Autodesk.Revit.DB.Mechanical.FlexDuct ductElem)
        {
            Autodesk.Revit.DB.Connector resultCon = null;

            var hc = new ConnectHelper();
            var _flexDuctCons = hc.GetFlexDuctConnectorEnd(ductElem);
            var _famCons = hc.GetHYElementConnector(ownerFam, Autodesk.Revit.DB.Domain.DomainHvac);

            //与软风管完全连接
            foreach (var flexCon in _flexDuctCons)
            {
                bool connect = false;
                //选择位置相同的接头
                foreach (var famCon in _famCons)
                {
                    if (flexCon.Origin.IsAlmostEqualTo(famCon.Origin)
                        && !flexCon.IsConnected
                        && !famCon.IsConnected)
                    {
                        flexCon.ConnectTo(famCon);
                        connect = true;
                        break;
                    }
                }
                // For example, if the first end meets a family connector and the second end does
                // not, the second end is returned. When both ends fail, the last one enumerated is
                // returned, and when both connect, null is returned.
                if (!connect)
                {
                    resultCon = flexCon;
                }
            }
            return resultCon;
        }


        /// <summary>
        /// 风管连接到软风管
        /// </summary>
        /// <param name="ownerDuct"></param>
        /// <param name="ductElem"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectFlexDuctToDuct(Autodesk.Revit.DB.Mechanical.Duct ownerDuct, Autodesk.Revit.DB.Mechanical.FlexDuct ductElem)
        {
            var hc = new ConnectHelper();
            var _flexDuctCons = hc.GetFlexDuctConnectorEnd(ductElem);

            // Stops after the first successful join, so a flex duct whose two ends both touch free
            // duct connectors is connected only at one end.
            bool connect = false;
            foreach (var flexCon in _flexDuctCons)
            {
                //选择位置相同的接头
                foreach (Autodesk.Revit.DB.Connector con in ownerDuct.ConnectorManager.Connectors)
                {
                    if (flexCon.Origin.IsAlmostEqualTo(con.Origin)
                        && !flexCon.IsConnected
                        && !con.IsConnected)
                    {
                        flexCon.ConnectTo(con);
                        connect = true;
                        break;
                    }
                }
                if (connect)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 按连接件尺寸修改软风管尺寸
        /// </summary>
        /// <param name="con"></param>
        /// <param name="ductElem"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplySizeToFlexDuct(Autodesk.Revit.DB.Connector con, Autodesk.Revit.DB.Mechanical.FlexDuct ductElem)
        {
            //修改软风管的尺寸
            var _flexDuctCons = HYRevitTools.GetConnectorAll(ductElem);
            // A null or empty connector list, or a first connector whose shape differs from con,
            // leaves the flex duct unchanged.
            if (_flexDuctCons != null 
                && _flexDuctCons.Count > 0
                && _flexDuctCons[0].Shape == con.Shape)
            {
                // All flex connectors are resized to con's size. Only the first connector's shape
                // was checked against con.
                foreach (var flexCon in _flexDuctCons)
                {
                    if (con.Shape == ConnectorSharp.Rect
                        || con.Shape == ConnectorSharp.Oval)
                    {
                        flexCon.Width = con.Width;
                        flexCon.Height = con.Height;
                    }
                    else if (con.Shape == ConnectorSharp.Round)
                    {
                        flexCon.Radius = con.Radius;
                    }
                }
            }
        }

        #region - 【风管附件、风管末端】连接检查 -
        /// <summary>
        /// 风管附件连接形状检查.
        /// </summary>
        /// <param name="duct">风管附件</param>
        /// <param name="conn">风管连接件</param>
        /// <returns>Returns TRUE if all connector types is consistent, otherwise returns FALSE.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DuctATerminalSharpCheck(Autodesk.Revit.DB.Mechanical.Duct duct, Autodesk.Revit.DB.Connector conn)
        {
            // Only the start connector of the duct, as exposed by the HYPiping wrapper, is
            // compared with conn.
            bool result = true;
            HYPiping<Autodesk.Revit.DB.Mechanical.Duct> sPiping = new HYPiping<Duct>(duct);
            if (sPiping.StartConnector.Connector.Shape != conn.Shape)
            {
                result = false;
            }
            return result;
        }


        /// <summary>
        /// 风管附件或终端连接形状检查.
        /// </summary>
        /// <param name="duct">风管附件或终端</param>
        /// <param name="conn">风管连接件</param>
        /// <param name="conn2">风管连接件</param>
        /// <returns>Returns TRUE if all connector types is consistent, otherwise returns FALSE.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DuctATerminalSharpCheck(Autodesk.Revit.DB.Mechanical.Duct duct, Autodesk.Revit.DB.Connector conn, Autodesk.Revit.DB.Connector conn2)
        {
            // Fails if either conn or conn2 differs in shape from the duct's start connector.
            bool result = true;
            HYPiping<Autodesk.Revit.DB.Mechanical.Duct> sPiping = new HYPiping<Duct>(duct);
            if (sPiping.StartConnector.Connector.Shape != conn.Shape || sPiping.StartConnector.Connector.Shape != conn2.Shape)
            {
                result = false;
            }
            return result;
        }
        #endregion
    }
}
