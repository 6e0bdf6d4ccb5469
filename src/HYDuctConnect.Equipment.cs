/*
 * Connects an HVAC equipment instance's duct connectors to a batch of ducts and records the
 * changes in one Revit sub-transaction. The two public overloads check their input and read the
 * equipment's HVAC connectors. They then open a SubTransaction and hand the pairing to
 * ConnectDuctsToConnectors or ConnectDuctsWithOptionalFlex. Any returned pairs of original duct
 * and new stub duct go to ConnectDuctPipings. The pairing routines remove each duct they use from
 * the caller's list, so a duct serves at most one connector. The private helpers below place and
 * orient fittings, copy connector sizes and choose fitting families for those routines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Document = Autodesk.Revit.DB.Document;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using WelviVio.DataModel;
using WelviVio.LIB;
using WelviVio.Revit;

namespace WelviVio.HVAC
{
	public partial class HYDuctConnect
	{
		/// <summary>
		/// Returns the origin of whichever of the duct's first two end connectors is nearer the
		/// point; the second end wins only when strictly nearer, so a tie returns the first.
		/// Example: ends at distances 3 and 1 give the second end. It expects GetDuctConnectorEnd
		/// to yield at least two connectors.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private XYZ GetNearestEndPoint(Duct duct, XYZ point)
		{
			IList<Connector> u = new ConnectHelper().GetDuctConnectorEnd(duct);
			if (u[0].Origin.DistanceTo(point) > u[1].Origin.DistanceTo(point))
			{
				return u[1].Origin;
			}
			return u[0].Origin;
		}

		/// <summary>
		/// Returns the run of entries that starts at startIndex and ends just before the first
		/// entry whose IndexOfElement is 1 or less. Example: IndexOfElement values 3, 2, 4, 1, 5
		/// with startIndex 0 give the first three entries. The result is empty when startIndex is
		/// past the end or the starting entry already has IndexOfElement of 1 or less.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private IList<AutoConnectParameter> CollectParametersFromIndex(Document doc, IList<AutoConnectParameter> parameters, int startIndex)
		{
			IList<AutoConnectParameter> u = new List<AutoConnectParameter>();
			for (int i = startIndex; i < parameters.Count; i++)
			{
				if (i < parameters.Count)
				{
					if (parameters[i].IndexOfElement <= 1)
					{
						break;
					}
					u.Add(parameters[i]);
				}
			}
			return u;
		}

		/// <summary>
		/// Pairs the equipment's connectors with the ducts through ConnectDuctsToConnectors, then
		/// joins any returned duct pairs. It returns true when no pairs came back, and otherwise
		/// returns what ConnectDuctPipings reports. Matched ducts are removed from the ducts list
		/// the caller passed in.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool NewBeatchDuctEquipment(FamilyInstance familyInstance, IList<Duct> ducts)
		{
			bool result = false;
			SubTransaction subTransaction = null;
			try
			{
				// A null or empty duct list or a missing equipment instance is reported as
				// ArgumentNullException before any document change is made.
				if (ducts == null || ducts.Count < 1 || familyInstance == null)
				{
					throw new ArgumentNullException(StringLookup.StringTable.GetString(7794), StringLookup.StringTable.GetString(234));
				}
				// The sub-transaction is opened on the first duct's document, so every duct and
				// the equipment are expected to belong to it.
				Document document = ducts[0].Document;
				IList<Connector> list = new ConnectHelper().GetHYElementConnector(familyInstance, Domain.DomainHvac);
				if (list == null || list.Count < 1)
				{
					throw new Exception(StringLookup.StringTable.GetString(7832));
				}
				IList<HYPiping<Duct>> list2 = new List<HYPiping<Duct>>();
				// The sub-transaction starts only after validation, so early throws leave nothing
				// open to roll back.
				subTransaction = new SubTransaction(document);
				subTransaction.Start();
				list2 = ConnectDuctsToConnectors(list, ducts, document);
				if (list2 != null && list2.Count > 0)
				{
					result = ConnectDuctPipings(list2, document);
				}
				else
				{
					// With no duct pairs left to join, the flex ducts created during pairing are
					// the whole result, and this counts as success.
					result = true;
				}
				subTransaction.Commit();
				return result;
			}
			catch (Exception ex)
			{
				result = false;
				throw ex;
			}
			finally
			{
				// After a successful Commit the status is Committed and nothing is undone; if an
				// exception left the sub-transaction open, every edit made since Start is rolled
				// back.
				if (subTransaction != null && TransactionStatus.Committed != subTransaction.GetStatus())
				{
					subTransaction.RollBack();
				}
			}
		}

		/// <summary>
		/// Behaves like the first overload but pairs through ConnectDuctsWithOptionalFlex.
		/// UseFlexDuct picks between placing a flex fitting and building direct or transition
		/// connections. dFlexLength is read as millimetres and converted to feet when the fitting's
		/// length parameter is set.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool NewBeatchDuctEquipment(FamilyInstance familyInstance, IList<Duct> ducts, bool UseFlexDuct, double dFlexLength)
		{
			bool result = false;
			SubTransaction subTransaction = null;
			try
			{
				if (ducts == null || ducts.Count < 1 || familyInstance == null)
				{
					throw new ArgumentNullException(StringLookup.StringTable.GetString(7794), StringLookup.StringTable.GetString(234));
				}
				Document document = ducts[0].Document;
				IList<Connector> list = new ConnectHelper().GetHYElementConnector(familyInstance, Domain.DomainHvac);
				if (list == null || list.Count < 1)
				{
					throw new Exception(StringLookup.StringTable.GetString(7866));
				}
				IList<HYPiping<Duct>> list2 = new List<HYPiping<Duct>>();
				subTransaction = new SubTransaction(document);
				subTransaction.Start();
				list2 = ConnectDuctsWithOptionalFlex(list, ducts, document, UseFlexDuct, dFlexLength);
				if (list2 != null && list2.Count > 0)
				{
					result = ConnectDuctPipings(list2, document);
				}
				else
				{
					result = true;
				}
				subTransaction.Commit();
				return result;
			}
			catch (Exception ex)
			{
				result = false;
				throw ex;
			}
			finally
			{
				if (subTransaction != null && TransactionStatus.Committed != subTransaction.GetStatus())
				{
					subTransaction.RollBack();
				}
			}
		}

		/// <summary>
		/// Pairs connectors and ducts in two passes. The first pass needs matching duct system
		/// types and a free equipment connector. When the shapes differ, a flex duct joins the
		/// connector straight to the duct's free end. When they match, a short stub of the duct's
		/// type is drawn out from the connector and joined by a flex duct, and the original and
		/// stub are returned. Connectors left unmatched go to a second pass that ignores system
		/// type.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private IList<HYPiping<Duct>> ConnectDuctsToConnectors(IList<Connector> connectors, IList<Duct> ducts, Document doc)
		{
			IList<HYPiping<Duct>> list = new List<HYPiping<Duct>>();
			IList<Duct> list2 = ducts;
			FamilyInstance familyInstance = null;
			List<Connector> list3 = new List<Connector>();
			foreach (Connector item in connectors)
			{
				familyInstance = item.Owner as FamilyInstance;
				bool flag = false;
				foreach (Duct item2 in list2)
				{
					HYPiping<Duct> hYPiping = new HYPiping<Duct>(item2);
					// An equipment connector that is already connected fails this test for every
					// duct, so it drops to the second pass.
					if (item.DuctSystemType != hYPiping.GetConnectorPipingSystemType().ductSystemType || item.IsConnected)
					{
						continue;
					}
					if (item.Shape != hYPiping.StartConnector.Connector.Shape)
					{
						// The duct end nearest the connector is tried first; if it is taken,
						// GetDistanceConnector supplies the alternative, and the duct is skipped
						// when that is null or also connected.
						Connector closeConnector = hYPiping.GetCloseConnector(item.Origin, false);
						if (closeConnector.IsConnected)
						{
							closeConnector = hYPiping.GetDistanceConnector(item.Origin);
						}
						if (closeConnector == null || closeConnector.IsConnected)
						{
							continue;
						}
						// The flex duct type is looked up among the document's flex duct elements
						// by the connector's shape name.
						FlexDuctType flexDuctType = HYRevitTools.GetContainNameElement((ICollection<Element>)HYElementFilter.GetElementByCategory(doc, BuiltInCategory.OST_FlexDuctCurves), HYRevitTools.GetConnectorSharpName(item)) as FlexDuctType;
						FlexDuct flexDuct = doc.Create.NewFlexDuct(item, closeConnector, flexDuctType);
						ApplySizeToFlexDuct(item, flexDuct);
						// Breaking right after Remove means the enumeration never resumes over the
						// changed list; the duct is also gone from the caller's list.
						list2.Remove(item2);
						flag = true;
						break;
					}
					// The stub runs between two offset points of the connector, the default offset
					// and offset 5, using the original duct's type.
					XYZ xYZ = GetConnectorOffsetPoint(item);
					XYZ xYZ2 = GetConnectorOffsetPoint(item, 5);
					HYPiping<Duct> hYPiping2 = new HYPiping<Duct>(HYRevitTools.NewDuct(hYPiping.Piping, xYZ, xYZ2));
					Connector closeConnector2 = hYPiping2.GetCloseConnector(xYZ, false);
					FlexDuctType flexDuctType2 = HYRevitTools.GetContainNameElement((ICollection<Element>)HYElementFilter.GetElementByCategory(doc, BuiltInCategory.OST_FlexDuctCurves), HYRevitTools.GetConnectorSharpName(item)) as FlexDuctType;
					FlexDuct flexDuct2 = doc.Create.NewFlexDuct(item, closeConnector2, flexDuctType2);
					ApplySizeToFlexDuct(item, flexDuct2);
					ConnectFlexDuctAndGetUnmatched(familyInstance, flexDuct2);
					// The original duct and its stub are added side by side, original first, for
					// ConnectDuctPipings to join later.
					list.Add(hYPiping);
					list.Add(hYPiping2);
					list2.Remove(item2);
					flag = true;
					break;
				}
				if (!flag)
				{
					list3.Add(item);
				}
			}
			// The second pass repeats the matching for connectors the first pass could not place,
			// with no system-type check.
			foreach (Connector item3 in list3)
			{
				XYZ origin = item3.Origin;
				familyInstance = item3.Owner as FamilyInstance;
				foreach (Duct item4 in list2)
				{
					HYPiping<Duct> hYPiping3 = new HYPiping<Duct>(item4);
					if (item3.Shape != hYPiping3.StartConnector.Connector.Shape)
					{
						Connector closeConnector3 = hYPiping3.GetCloseConnector(item3.Origin, false);
						if (closeConnector3.IsConnected)
						{
							closeConnector3 = hYPiping3.GetDistanceConnector(item3.Origin);
						}
						// Here the equipment connector's own state is checked only after a duct
						// end is found, so a connected connector still walks every duct.
						if (closeConnector3 == null || closeConnector3.IsConnected || item3.IsConnected)
						{
							continue;
						}
						FlexDuctType flexDuctType3 = HYRevitTools.GetContainNameElement((ICollection<Element>)HYElementFilter.GetElementByCategory(doc, BuiltInCategory.OST_FlexDuctCurves), HYRevitTools.GetConnectorSharpName(item3)) as FlexDuctType;
						FlexDuct flexDuct3 = doc.Create.NewFlexDuct(item3, closeConnector3, flexDuctType3);
						ApplySizeToFlexDuct(item3, flexDuct3);
						list2.Remove(item4);
						break;
					}
					if (item3.IsConnected)
					{
						continue;
					}
					XYZ xYZ3 = GetConnectorOffsetPoint(item3);
					// Unlike the first pass, the stub's far end comes from GetXYZByDistance on the
					// connector origin and offset point with 0.4.
					XYZ point = HYRevitTools.GetXYZByDistance(origin, xYZ3, 0.4);
					HYPiping<Duct> hYPiping4 = new HYPiping<Duct>(HYRevitTools.NewDuct(hYPiping3.Piping, xYZ3, point));
					Connector closeConnector4 = hYPiping4.GetCloseConnector(xYZ3, false);
					FlexDuctType flexDuctType4 = HYRevitTools.GetContainNameElement((ICollection<Element>)HYElementFilter.GetElementByCategory(doc, BuiltInCategory.OST_FlexDuctCurves), HYRevitTools.GetConnectorSharpName(item3)) as FlexDuctType;
					FlexDuct flexDuct4 = doc.Create.NewFlexDuct(item3, closeConnector4, flexDuctType4);
					ApplySizeToFlexDuct(item3, flexDuct4);
					ConnectFlexDuctAndGetUnmatched(familyInstance, flexDuct4);
					list.Add(hYPiping3);
					list.Add(hYPiping4);
					list2.Remove(item4);
					break;
				}
			}
			return list;
		}

		/// <summary>
		/// For each free equipment connector, the first duct whose chosen end passes
		/// AreConnectorsAligned is used. With useFlexDuct set, a fitting from FindFittingSymbol is
		/// placed by PlaceFittingAndConnect, and a transition family is loaded and passed along
		/// when shapes differ. Without it, a matching size and offset gives a straight stub duct,
		/// and otherwise a transition fitting is created. Only the stub case adds entries to the
		/// returned list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private IList<HYPiping<Duct>> ConnectDuctsWithOptionalFlex(IList<Connector> connectors, IList<Duct> ducts, Document doc, bool useFlexDuct, double flexLength)
		{
			IList<HYPiping<Duct>> list = new List<HYPiping<Duct>>();
			IList<Duct> list2 = ducts;
			FamilyInstance familyInstance = null;
			foreach (Connector item in connectors)
			{
				if (item.IsConnected)
				{
					continue;
				}
				familyInstance = item.Owner as FamilyInstance;
				foreach (Duct item2 in list2)
				{
					HYPiping<Duct> hYPiping = new HYPiping<Duct>(item2);
					Connector closeConnector = hYPiping.GetCloseConnector(item.Origin, false);
					if (closeConnector.IsConnected)
					{
						closeConnector = hYPiping.GetDistanceConnector(item.Origin);
					}
					if (!AreConnectorsAligned(item, closeConnector))
					{
						continue;
					}
					if (useFlexDuct)
					{
						if (closeConnector == null || closeConnector.IsConnected)
						{
							continue;
						}
						if (AreShapesMatching(item, closeConnector))
						{
							// The equipment's free host offset and the duct offset are compared
							// with exact double equality.
							double num2 = familyInstance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM).AsDouble();
							double num3 = hYPiping.GetOffSet();
							FamilySymbol fittingSymbol;
							if (num2 == num3)
							{
								fittingSymbol = FindFittingSymbol(doc, familyInstance.Symbol.FamilyName, item);
								bool flag = IsVerticalDuct(hYPiping.Piping);
								PlaceFittingAndConnect(flag, item, doc, fittingSymbol, null, familyInstance, hYPiping, false, null, closeConnector.Origin, closeConnector, flexLength);
								list2.Remove(item2);
								break;
							}
							fittingSymbol = FindFittingSymbol(doc, familyInstance.Symbol.FamilyName, item);
							bool flag2 = IsVerticalDuct(hYPiping.Piping);
							PlaceFittingAndConnect(flag2, item, doc, fittingSymbol, null, familyInstance, hYPiping, false, null, closeConnector.Origin, closeConnector, flexLength);
							list2.Remove(item2);
							break;
						}
						// The transition symbol is fetched under lookup entry 7894. A temporary
						// instance placed at the origin on the active view's GenLevel is deleted
						// at once, so no element from it remains.
						FamilySymbol transitionSymbol = FindOrLoadFirstSymbol(StringLookup.StringTable.GetString(7894), doc);
						List<XYZ> list3 = new List<XYZ>();
						list3.Add(new XYZ(0.0, 0.0, 0.0));
						foreach (Element element in new ConnectHelper().LayFamilyInstance(list3, transitionSymbol, doc.ActiveView.GenLevel, StructuralType.NonStructural, doc))
						{
							doc.Delete(element.Id);
						}
						doc.Regenerate();
						FamilySymbol fittingSymbol2 = FindFittingSymbol(doc, familyInstance.Symbol.FamilyName, item);
						bool flag3 = IsVerticalDuct(hYPiping.Piping);
						// Passing true with the transition symbol makes PlaceFittingAndConnect
						// switch the duct's first TYDF to it before connecting.
						PlaceFittingAndConnect(flag3, item, doc, fittingSymbol2, null, familyInstance, hYPiping, true, transitionSymbol, closeConnector.Origin, closeConnector, flexLength);
						list2.Remove(item2);
						break;
					}
					if (closeConnector == null || closeConnector.IsConnected)
					{
						continue;
					}
					// Same connector size and exactly the same offset: a stub from the connector
					// origin to offset point 2 is connected to the equipment, and the original and
					// stub are returned as a pair.
					if (AreConnectorSizesMatching(item, closeConnector) && familyInstance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM).AsDouble() == hYPiping.GetOffSet())
					{
						XYZ origin = item.Origin;
						XYZ endPoint = GetConnectorOffsetPoint(item, 2);
						HYPiping<Duct> hYPiping2 = new HYPiping<Duct>(HYRevitTools.NewDuct(hYPiping.Piping, origin, endPoint));
						hYPiping2.GetCloseConnector(origin, false).ConnectTo(item);
						list.Add(hYPiping);
						list.Add(hYPiping2);
						list2.Remove(item2);
						break;
					}
					// Equal shapes take lookup entry 6776 for Rect or 7734 for Round, and
					// differing shapes take 7894. Equal shapes of any other kind leave text null,
					// and that null reaches FindOrLoadFirstSymbol.
					string text = null;
					if (item.Shape == closeConnector.Shape)
					{
						if (item.Shape == ConnectorSharp.Rect)
						{
							text = StringLookup.StringTable.GetString(6776);
						}
						else if (item.Shape == ConnectorSharp.Round)
						{
							text = StringLookup.StringTable.GetString(7734);
						}
					}
					else
					{
						text = StringLookup.StringTable.GetString(7894);
					}
					FamilySymbol familySymbol = FindOrLoadFirstSymbol(text, doc);
					// When the duct's shape equals the equipment connector's shape, the symbol
					// replaces its first transition; otherwise it replaces its first TYDF.
					if (hYPiping.Shape == item.Shape)
					{
						hYPiping.ChangeFirstTransition(familySymbol);
					}
					else
					{
						hYPiping.ChangeFirstTYDF(familySymbol);
					}
					doc.Regenerate();
					doc.Create.NewTransitionFitting(closeConnector, item);
					// The two moves along the connector's Z basis cancel out, so the equipment
					// ends where it started before the regenerate.
					ElementTransformUtils.MoveElement(doc, familyInstance.Id, item.CoordinateSystem.BasisZ);
					ElementTransformUtils.MoveElement(doc, familyInstance.Id, -item.CoordinateSystem.BasisZ);
					doc.Regenerate();
					list2.Remove(item2);
					break;
				}
			}
			return list;
		}

		/// <summary>
		/// Treats a duct as vertical when its end points differ by less than 0.0001 in both X and
		/// Y. Example: (1,2,0) to (1,2,10) is vertical, while (0,0,0) to (0,0.001,5) is not,
		/// because dy of 0.001 is not below 0.0001.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool IsVerticalDuct(Duct duct)
		{
			LocationCurve locationCurve = duct.Location as LocationCurve;
			double num = RevitDocumentExtension.GetHYEndPoint(locationCurve.Curve, 0).X - RevitDocumentExtension.GetHYEndPoint(locationCurve.Curve, 1).X;
			double num2 = RevitDocumentExtension.GetHYEndPoint(locationCurve.Curve, 0).Y - RevitDocumentExtension.GetHYEndPoint(locationCurve.Curve, 1).Y;
			if (Math.Abs(num) < 0.0001 && Math.Abs(num2) < 0.0001)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Places fs at the equipment connector, hosted on that connector's owner, and copies the
		/// connector's size onto each fitting connector. It sets the length parameter and rotates
		/// the fitting to follow the duct. The connector nearest point is joined to the duct, the
		/// farthest to the equipment, and a transition fitting is added between duct and fitting.
		/// The fitting argument is overwritten by the new instance.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void PlaceFittingAndConnect(bool div, Connector browserConnectorOne, Document doc, FamilySymbol fs, FamilyInstance fitting, FamilyInstance equipment, HYPiping<Duct> piping, bool useConnect, FamilySymbol fsConnect, XYZ point, Connector connectorConnect, double flexLength)
		{
			ConnectHelper connectHelper = new ConnectHelper();
			Line line = null;
			// The rotation axis runs through the connector origin, along Y for a vertical duct and
			// along Z otherwise.
			if (div)
			{
				line = RevitDocumentExtension.CreatHYLine(doc, browserConnectorOne.Origin, new XYZ(0.0, 1.0, 0.0), false);
			}
			else
			{
				line = RevitDocumentExtension.CreatHYLine(doc, browserConnectorOne.Origin, new XYZ(0.0, 0.0, 1.0), false);
			}
			FamilyInstanceCreationData item = new FamilyInstanceCreationData(browserConnectorOne.Origin, fs, browserConnectorOne.Owner, StructuralType.NonStructural);
			List<FamilyInstanceCreationData> list2 = new List<FamilyInstanceCreationData>();
			list2.Add(item);
			fitting = doc.GetElement(((IEnumerable<ElementId>)doc.Create.NewFamilyInstances2(list2)).ToList().FirstOrDefault()) as FamilyInstance;
			doc.Regenerate();
			IList<Connector> list3 = HYRevitTools.GetElementAllConnector(fitting);
			foreach (Connector item2 in list3)
			{
				CopyConnectorSize(item2, browserConnectorOne);
			}
			// The length is written only when the named parameter exists and is writable, with
			// flexLength converted from millimetres to feet.
			Parameter parameter = RevitElementExtension.GetParameter(fitting, StringLookup.StringTable.GetString(7918));
			if (parameter != null && !parameter.IsReadOnly)
			{
				RevitElementExtension.GetParameter(fitting, StringLookup.StringTable.GetString(7918)).Set(NumbericTools.mmToFeet(flexLength));
			}
			// AngleTo returns an unsigned angle between 0 and π, so the first rotation may go the
			// wrong way. If the first connector's BasisZ is then not parallel to the duct, the
			// fitting turns a further -(2π - 2·num). Example: num = 60° gives -60°, then -240°,
			// which nets +60°.
			XYZ direction = (piping.EndConnector.Origin - piping.StartConnector.Origin).Normalize();
			double num = direction.AngleTo(new XYZ(1.0, 0.0, 0.0));
			ElementTransformUtils.RotateElement(doc, fitting.Id, line, 0.0 - num);
			IList<Connector> list4 = connectHelper.GetHYElementConnector(fitting, Domain.DomainHvac);
			if (!direction.IsAlmostEqualTo(list4[0].CoordinateSystem.BasisZ, 0.0001) && !direction.IsAlmostEqualTo(-list4[0].CoordinateSystem.BasisZ, 0.0001))
			{
				num = Math.PI * 2.0 - 2.0 * num;
				ElementTransformUtils.RotateElement(doc, fitting.Id, line, 0.0 - num);
			}
			// The two branches differ only in that this one first changes the duct's first TYDF to
			// fsConnect.
			if (useConnect)
			{
				piping.ChangeFirstTYDF(fsConnect);
				RevitElementExtension.GetNearestConnector(list4, point).ConnectTo(connectorConnect);
				RevitElementExtension.GetFarestConnector(list4, point).ConnectTo(browserConnectorOne);
				doc.Create.NewTransitionFitting(connectorConnect, RevitElementExtension.GetNearestConnector(list4, point));
				// Moving up one foot and back down leaves the fitting in place, followed by a
				// regenerate.
				ElementTransformUtils.MoveElement(doc, fitting.Id, new XYZ(0.0, 0.0, 1.0));
				ElementTransformUtils.MoveElement(doc, fitting.Id, new XYZ(0.0, 0.0, -1.0));
			}
			else
			{
				RevitElementExtension.GetNearestConnector(list4, point).ConnectTo(connectorConnect);
				RevitElementExtension.GetFarestConnector(list4, point).ConnectTo(browserConnectorOne);
				doc.Create.NewTransitionFitting(connectorConnect, RevitElementExtension.GetNearestConnector(list4, point));
				ElementTransformUtils.MoveElement(doc, fitting.Id, new XYZ(0.0, 0.0, 1.0));
				ElementTransformUtils.MoveElement(doc, fitting.Id, new XYZ(0.0, 0.0, -1.0));
			}
			doc.Regenerate();
		}

		/// <summary>
		/// Copies size only when both connectors share a shape name. When that name equals lookup
		/// entry 7412, only Radius is copied; for any other shared name, Width and Height are
		/// copied.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CopyConnectorSize(Connector target, Connector source)
		{
			string connectorSharpName = HYRevitTools.GetConnectorSharpName(target);
			string connectorSharpName2 = HYRevitTools.GetConnectorSharpName(source);
			if (connectorSharpName != connectorSharpName2)
			{
				return;
			}
			if (connectorSharpName == StringLookup.StringTable.GetString(7412))
			{
				target.Radius = source.Radius;
				return;
			}
			target.Width = source.Width;
			target.Height = source.Height;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool IsParameterUnsettable(FamilyInstance familyInstance, string text)
		{
			Parameter parameter = RevitElementExtension.GetParameter(familyInstance, text);
			// True when the named parameter is missing, read-only or not stored as a Double.
			return parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.Double;
		}

		/// <summary>
		/// Chooses fitting family and type names from the equipment family name or the connector's
		/// shape name. The first rule is tested before the second, and both share the type-name
		/// entry 7964. If neither rule matches, the initial names are passed to
		/// FindOrLoadFamilySymbol unchanged.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private FamilySymbol FindFittingSymbol(Document doc, string familyName, Connector connector)
		{
			SpaceFamilyDataReader spaceFamilyDataReader = new SpaceFamilyDataReader();
			string text = "";
			string text2 = "";
			if (familyName == StringLookup.StringTable.GetString(7932) || HYRevitTools.GetConnectorSharpName(connector) == StringLookup.StringTable.GetString(190))
			{
				text = StringLookup.StringTable.GetString(7950);
				text2 = StringLookup.StringTable.GetString(7964);
			}
			else if (familyName == StringLookup.StringTable.GetString(7972) || HYRevitTools.GetConnectorSharpName(connector) == StringLookup.StringTable.GetString(7412))
			{
				text = StringLookup.StringTable.GetString(7990);
				text2 = StringLookup.StringTable.GetString(7964);
			}
			return FindOrLoadFamilySymbol(text, text2, doc);
		}
	}
}
