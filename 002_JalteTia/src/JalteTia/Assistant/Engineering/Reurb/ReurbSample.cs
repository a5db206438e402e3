/*
 * Builds sample Reurb drawings inside a Document. Most builders set the same two document
 * settings, open a transaction, draw a perimeter polyline and bind a ReurbNucleus to it with
 * ReurbOps.SetNucleus. They then mark street and leftover areas, registration rings and lots
 * through ReurbOps and ReurbStore, commit, and return the perimeter. Build and BuildFiveBlocks
 * also give each registered lot cloned lot data and, optionally, an occupant whose CPF comes from
 * FakeCpf. BuildExtended runs Build and then reshapes its perimeter in a second transaction, while
 * BuildIrregular bends one shared set of grid corners with JitterPoint so that neighbouring
 * outlines still meet. The V helpers build points and axis-aligned rectangles, and Ctx keeps
 * number text independent of the current culture.
 */
using System.Globalization;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Sample drawings for the assistant: a nucleus perimeter with streets,
/// registrations, lots and, optionally, sample occupants.</summary>
public static class ReurbSample
{
	/// <summary>
	/// Area of the 200 × 120 perimeter drawn by Build.
	/// </summary>
	public const double NucleusArea = 24_000;
	/// <summary>
	/// Sum of Build's two street strips: 200 × 12 = 2,400 plus 12 × 58 = 696.
	/// </summary>
	public const double StreetsArea = 3_096;
	/// <summary>
	/// Nucleus area less the streets: 24,000 − 3,096.
	/// </summary>
	public const double LotsArea = 17_904;
	/// <summary>
	/// Matches Build's 40 × 50 leftover rectangle at x 160–200, y 0–50.
	/// </summary>
	public const double GreenArea = 2_000;
	public const double Unregistered = 1_000;
	const string LandLeftOver = "área remanescente";

	/// <summary>
	/// Everything is done in one transaction that is committed at the end, and the returned
	/// polyline is the one the nucleus is bound to. The occupants flag only controls the occupant
	/// records; lot data is written either way.
	/// </summary>
	public static JalteTia.Core.Entities.Polyline Build(
		Document d, ITextMeasurer measurer, bool occupants = true)
	{
		// Both document settings are set before the transaction opens, as in the other builders
		// that draw from scratch.
		d.Settings.Measurement = 1;
		d.Settings.InsertionUnits = 6;
		// Every addition below goes through tr and becomes part of the single tr.Commit at the
		// end; the using declaration disposes tr when the method leaves.
		using var tr = d.StartTransaction(StringTable.SampleCommand());
		// Closed 200 × 120 rectangle with its south-west corner at the origin; all other
		// coordinates in this method are placed relative to its sides.
		var perimeter = new LotOutline(
		[
			V(0, 0), V(200, 0), V(200, 120), V(0, 120)
		]).ToPolyline(d.DefaultLayer);
		tr.Add(perimeter);

		var nucleus = new ReurbNucleus
		{
			Name = StringTable.SampleNucleusName(),
			Municipality = StringTable.SampleMunicipality(),
			State = StringTable.SampleState(),
			Modality = StringTable.GetString11192(),
			Applicant = StringTable.SampleApplicant(),
			Registrations = [StringTable.SampleRegistration(), StringTable.SampleRegistration2()],
			Office = StringTable.SampleOffice(),
			District = StringTable.SampleMunicipality(),
			Process = StringTable.SampleProcess(),
			ApprovalDate = StringTable.SampleApprovalDate(),
			ApprovalAuthority = StringTable.SampleApprovalAuthority(),
			Technician = StringTable.SampleTechnician(),
			TechnicianTitle = StringTable.SampleTechnicianTitle(),
			TechnicianRegistry = StringTable.SampleTechnicianRegistry(),
			Art = StringTable.SampleArt(),
			Zone = StringTable.SampleZone(),
			SurveyDate = StringTable.SampleSurveyDate(),
			Book =
			[
				new ReurbConfrontant
				{
					// Each confrontant Id is a key that PerimeterLinks refers to further down:
					// ConfId3, ConfId4 and ConfId1 are linked to sides, and ConfId2 is listed in
					// the book but linked to none.
					Id = StringTable.SampleConfId1(), Kind = StringTable.ConfPublic(),
					Name = StringTable.SampleConfrontantName1(), Registration = StringTable.SampleRegistration(),
					Source = StringTable.SampleSource1(), Notice = new() { Status = StringTable.SampleNoticeSent() }
				},
				new ReurbConfrontant
				{
					Id = StringTable.SampleConfId2(), Kind = StringTable.ConfPrivate(),
					Name = StringTable.SampleConfrontantName2(), Registration = StringTable.SampleRegistration2(),
					Office = StringTable.SampleOffice(), Address = StringTable.SampleAddress2(),
					Source = StringTable.SampleSource2(), Notice = new() { Status = StringTable.SampleNoticeSent() }
				},
				new ReurbConfrontant
				{
					Id = StringTable.SampleConfId3(), Kind = StringTable.ConfMunicipality(),
					Name = StringTable.SampleConfrontantName3(), Agency = StringTable.SampleAgency3(),
					Source = StringTable.SampleSource3(), Notice = new() { Status = StringTable.SampleNoticeSent() }
				},
				new ReurbConfrontant
				{
					Id = StringTable.SampleConfId4(), Kind = StringTable.ConfWater(),
					Name = StringTable.SampleConfrontantName4(), WaterName = StringTable.SampleConfrontantName4(),
					Bank = StringTable.SampleBank4(),
					Source = StringTable.SampleSource4(), Notice = new() { Status = StringTable.SampleNoticeSent() }
				}
			],
			PerimeterLinks =
			{
				[StringTable.GetString17()] = new ReurbSideLink
					{ Mode = StringTable.SideLinkConfrontant(), Id = StringTable.SampleConfId3() },
				[StringTable.SideEast()] = new ReurbSideLink
					{ Mode = StringTable.SideLinkConfrontant(), Id = StringTable.SampleConfId4() },
				[StringTable.SideNorth()] = new ReurbSideLink
					{ Mode = StringTable.SideLinkConfrontant(), Id = StringTable.SampleConfId1() }
			},
			Equipments =
			[
				new ReurbEquipment { Kind = StringTable.GetString11237(), Name = StringTable.SampleEquipName1(),
					Description = StringTable.SampleEquipDesc1(), East = 180, North = 25 },
				new ReurbEquipment { Kind = StringTable.GetString11239(), Name = StringTable.SampleEquipName2(),
					Description = StringTable.SampleEquipDesc2(), East = 170, North = 30 },
				new ReurbEquipment { Kind = StringTable.EquipOther(), Name = StringTable.SampleEquipName3(),
					Description = StringTable.SampleEquipDesc3() }
			]
		};
		// Binds the nucleus record to the perimeter polyline that was just added; the later
		// WriteOccupants calls receive both objects again.
		ReurbOps.SetNucleus(d, tr, perimeter, nucleus);

		// Layers are ensured inside the same transaction before anything is drawn on them.
		var maingLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerMaing(), 30);
		var streetLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerStreet(), 140);
		var confrontingLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerConfronting(), 1);
		// Open line along the south side that runs 20 past each corner (x −20 to 220); IsClosed is
		// set to false after ToPolyline so the two-vertex outline stays a line.
		var via = new LotOutline([V(-20, 0), V(220, 0)]).ToPolyline(maingLayer);
		via.IsClosed = false;
		tr.Add(via);
		// Open vertical line along the east side x = 200, reaching 10 below the south side and 10
		// above the north side.
		var ivia = new LotOutline([V(200, -10), V(200, 130)]).ToPolyline(streetLayer);
		ivia.IsClosed = false;
		tr.Add(ivia);
		// A 48 × 100 rectangle west of the perimeter (x −50 to −2) that frames the two texts
		// centred at x = −26.
		var leader = V(-50, 10, -2, 110).ToPolyline(confrontingLayer);
		tr.Add(leader);

		var style = LotLabeling.EnsureStyle(d, tr, measurer);
		// The heights are multiples of PaperUnits.UnitsPerMm(d), so they follow the document's
		// unit setting rather than being fixed like the 1.3 used in BuildContour16. The alignment
		// point repeats the position because the text is centred both ways.
		var streetText = new Text(confrontingLayer, StringTable.SampleConfrontantName2(),
			V(-26, 70), 1300 * PaperUnits.UnitsPerMm(d))
		{
			Style = style,
			HorizontalAlignment = TextHorizontalAlignment.Center,
			VerticalAlignment = TextVerticalAlignment.Middle,
			AlignmentPoint = V(-26, 70)
		};
		var officialSource = new Text(confrontingLayer, StringTable.SampleOfficialSource(),
			V(-26, 55), 900 * PaperUnits.UnitsPerMm(d))
		{
			Style = style,
			HorizontalAlignment = TextHorizontalAlignment.Center,
			VerticalAlignment = TextVerticalAlignment.Middle,
			AlignmentPoint = V(-26, 55)
		};
		tr.Add(streetText);
		tr.Add(officialSource);

		var lotLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerLots(), 7);
		// Two street strips and one leftover area, whose sizes are the totals in StreetsArea and
		// GreenArea. The strip at y 50–62 crosses the whole width, and the second runs north from
		// it at x 100–112.
		foreach (var (kind, name, outline) in new (string, string, LotOutline)[]
		{
			(StringTable.AreaStreet(), StringTable.SampleConfrontant1(), V(0, 50, 200, 62)),
			(StringTable.AreaStreet(), StringTable.SampleConfrontant2(), V(100, 62, 112, 120)),
			(StringTable.AreaLeftOver(), StringTable.GetString11242(), V(160, 0, 200, 50))
		})
		{
			// Null is passed for the polyline here, whereas BuildIrregular passes the polyline it
			// has already drawn.
			ReurbOps.MarkArea(d, tr, measurer, outline, null,
				new ReurbAreaData { Kind = kind, Name = name });
		}

		// Two registration rings split the nucleus at x = 100, and each reaches 5 past the
		// perimeter on its outer sides, so together they cover all of it.
		ReurbOps.MarkRegistration(d, tr, V(-5, -5, 100, 125), null, new ReurbRegistrationData
		{
			Registration = StringTable.SampleRegistration(), Office = StringTable.SampleOffice(),
			Cns = StringTable.SampleCns(), Owner = StringTable.SampleOwner1(),
			Source = StringTable.SampleRingSource()
		});
		ReurbOps.MarkRegistration(d, tr, V(100, -5, 205, 125), null, new ReurbRegistrationData
		{
			Registration = StringTable.SampleRegistration2(), Office = StringTable.SampleOffice(),
			Cns = StringTable.SampleCns(), Owner = StringTable.SampleOwner2(),
			Source = StringTable.SampleRingSource()
		});

		// Each entry holds a block, its outline and a hint point. Every hint is the middle of the
		// side that touches a street strip; for example, (10, 62) is on the south side of the
		// first lot, facing the street at y 50–62.
		var lots = new List<(string Block, LotOutline Outline, Vector3d Hint)>();
		lots.Add((StringTable.SampleBlock1(), V(0, 62, 20, 120), V(10, 62)));
		// Lots 2 and 3 of block 1 share an indented border. Lot 2 reaches out to x = 43 for y
		// 72–82 and 92–102, and lot 3 walks the same steps from the other side, so the outlines
		// meet without gap or overlap.
		lots.Add((StringTable.SampleBlock1(), new LotOutline([
			V(20, 62), V(40, 62), V(40, 72),
			V(43, 72), V(43, 82), V(40, 82), V(40, 92),
			V(43, 92), V(43, 102), V(40, 102), V(40, 120), V(20, 120)
		]), V(30, 62)));
		lots.Add((StringTable.SampleBlock1(), new LotOutline([
			V(40, 62), V(60, 62), V(60, 120), V(40, 120), V(40, 102),
			V(43, 102), V(43, 92), V(40, 92), V(40, 82), V(43, 82), V(43, 72), V(40, 72)
		]), V(50, 62)));
		lots.Add((StringTable.SampleBlock1(), V(60, 62, 80, 120), V(70, 62)));
		lots.Add((StringTable.SampleBlock1(), V(80, 62, 100, 120), V(90, 62)));
		// The second array holds one value per vertex. It is non-zero only on the segment along x
		// = 134 that lots 6 and 7 share, with opposite signs because the two outlines run that
		// segment in opposite directions.
		lots.Add((StringTable.SampleBlock2(), new LotOutline(
			[V(112, 62), V(134, 62), V(134, 120), V(112, 120)], [0, 0.15, 0, 0]), V(123, 62)));
		lots.Add((StringTable.SampleBlock2(), new LotOutline(
			[V(134, 62), V(156, 62), V(156, 120), V(134, 120)], [0, 0, 0, -0.15]), V(145, 62)));
		// The last two lots of block 2 share a stepped border from (178, 62) to (176, 120) that
		// juts out to x = 182 between y 80 and 100; each outline walks it from its own side.
		lots.Add((StringTable.SampleBlock2(), new LotOutline([
			V(156, 62), V(178, 62), V(178, 80),
			V(182, 80), V(182, 100), V(176, 100), V(176, 120), V(156, 120)
		]), V(167, 62)));
		lots.Add((StringTable.SampleBlock2(), new LotOutline([
			V(178, 62), V(200, 62), V(200, 120), V(176, 120),
			V(176, 100), V(182, 100), V(182, 80), V(178, 80)
		]), V(190, 62)));
		// Seven 20 × 50 lots south of the street cover x 0–140, each with its hint (i·20 + 10, 50)
		// at the middle of its north side. The strip x 140–160 is left without a lot.
		for (var i = 0; i < 7; i++)
		{
			lots.Add((StringTable.SampleBlock3(), V(i * 20, 0, (i + 1) * 20, 50), V(i * 20 + 10, 50)));
		}

		// One label settings object is shared by every RegisterLot call in this method.
		var settings = new LotLabelSettings(500,
			LotLabeling.Options(
				AnnotationHeights.Default.LotNumber,
				AnnotationHeights.Default.LotArea,
				AnnotationHeights.Default.LotSides,
				false, true, false,
				StringTable.LayerLabels()), true);
		// numbers counts lots per block in list order, so block 1 gets 1–5, block 2 gets 1–4 and
		// block 3 gets 1–7; tagNumber instead counts across all blocks and seeds the occupant
		// data.
		var numbers = new Dictionary<string, int>();
		var tagNumber = 0;
		foreach (var (block, outline, hint) in lots)
		{
			var polyline = outline.ToPolyline(lotLayer);
			tr.Add(polyline);
			// GetValueOrDefault yields 0 for a block seen for the first time, so numbering starts
			// at 1.
			numbers[block] = numbers.GetValueOrDefault(block) + 1;
			var number = numbers[block];
			// The number is formatted with StringTable.Ordinal and the invariant culture before
			// RegisterLot receives it as the lot's number text.
			var result = ReurbOps.RegisterLot(d, tr, measurer, settings, outline, polyline,
				block, number.ToString(StringTable.Ordinal(), Ctx), hint);
			// Lot data is only edited when LotOf finds a lot record for the registered entity;
			// otherwise the lot keeps what RegisterLot gave it and no occupant is added.
			var lot = ReurbStore.LotOf(result.Lot);
			if (lot is not null)
			{
				// A clone is edited and then handed to ReurbStore.Write in the same transaction.
				var d2 = lot.Data.Clone();
				// House numbers step by ten within a block, so lot 3 gets "30".
				d2.HouseNumber = (number * 10).ToString(Ctx);
				d2.Neighborhood = StringTable.SampleNeighborhood();
				// Only the first lot of block 2 gets the alternative use; every other lot gets the
				// same default.
				d2.Use = block == StringTable.SampleBlock2() && number == 1
					? StringTable.GetString11205() : StringTable.GetString11203();
				d2.Modality = block == StringTable.SampleBlock2() ? StringTable.ModalityCondominium() : StringTable.ModalityReurb();
				// Block 2 lots get one real right, the first lot of block 1 gets GetString38, and
				// all others get possession. RealRightOther is filled only in the GetString38 case
				// and set empty otherwise.
				d2.RealRight = block == StringTable.SampleBlock2() ? StringTable.GetString11250()
					: number == 1 && block == StringTable.SampleBlock1() ? StringTable.GetString38()
					: StringTable.RightPossession();
				d2.RealRightOther = d2.RealRight == StringTable.GetString38()
					? StringTable.SampleRealRightOther() : string.Empty;
				ReurbStore.Write(tr, result.Lot, d2);
				if (occupants)
				{
					// tagNumber only grows for lots that received data, so it runs 1, 2, 3 and so
					// on over all blocks and gives each occupant distinct CPF, RG and mother
					// values. For example, tag 3 gives RG "1000003", and because 3 % 3 == 0 it
					// also gives the married-unspecified status with its property regime.
					tagNumber++;
					var occupant = new ReurbOccupant
					{
						Name = $"{StringTable.SampleOccupantNamePrefix()}{block}{StringTable.NameSeparator()}{number.ToString(StringTable.Ordinal())}",
						Cpf = ReurbPrivacy.FormatCpf(FakeCpf(tagNumber)),
						Rg = (1_000_000 + tagNumber).ToString(Ctx), RgIssuer = StringTable.SampleRgIssuer(),
						Profession = StringTable.SampleProfession(),
						Mother = $"{StringTable.SampleMotherNamePrefix()}{tagNumber.ToString(StringTable.Ordinal())}",
						MaritalStatus = tagNumber % 3 == 0 ? StringTable.MarriedUnspecified() : StringTable.MarriedSeparateProperty(),
						PropertyRegime = tagNumber % 3 == 0 ? StringTable.GetString11227() : string.Empty,
						Income = block == StringTable.SampleBlock2() ? string.Empty : StringTable.SampleIncome()
					};
					// A spouse is added only when occupant.HasPartner holds. The spouse's CPF uses
					// seed 500 + tag, which keeps spouse seeds apart from the occupant seeds, at
					// most 16 here.
					if (occupant.HasPartner)
					{
						occupant.Spouse = new ReurbPerson
						{
							Name = $"{StringTable.SampleSpouseNamePrefix()}{block}{StringTable.NameSeparator()}{number.ToString(StringTable.Ordinal())}",
							Cpf = ReurbPrivacy.FormatCpf(FakeCpf(500 + tagNumber)),
							Profession = StringTable.SampleSpouseProfession()
						};
					}
					// Each lot gets a one-element occupant list, passed together with the
					// perimeter and the nucleus.
					ReurbStore.WriteOccupants(tr, perimeter, nucleus, result.Lot, [occupant]);
				}
			}
		}
		// All additions made since the transaction opened become part of this one commit.
		tr.Commit();
		return perimeter;
	}

	/// <summary>
	/// A grid sample: <paramref name="count"/> registered lots in rows of ten,
	/// one block per row, with a street strip below and above every row.
	/// </summary>
	public static JalteTia.Core.Entities.Polyline BuildGrid(
		Document d, ITextMeasurer measurer, int count)
	{
		d.Settings.Measurement = 1;
		d.Settings.InsertionUnits = 6;
		const double pitch = 12;
		// Lots come in rows of ten, rounded up: 25 or 30 lots give 3 rows, and 31 give 4.
		var rows = (count + 9) / 10;
		// Each row is 30 tall, with one 12-tall street strip under every row and one above the
		// last: 3 rows give 3·30 + 4·12 = 138.
		var height = rows * 30 + (rows + 1) * 12;
		using var tr = d.StartTransaction(StringTable.SampleGridLabel());
		// The width of 120 is ten lots at the pitch of 12.
		var perimeter = new LotOutline([V(0, 0), V(120, 0), V(120, height), V(0, height)])
			.ToPolyline(d.DefaultLayer);
		tr.Add(perimeter);
		ReurbOps.SetNucleus(d, tr, perimeter, new ReurbNucleus
		{
			Name = StringTable.SampleGridNucleusName(), Municipality = StringTable.SampleMunicipality(),
			State = StringTable.SampleState(), Technician = StringTable.SampleTechnician(),
			TechnicianTitle = StringTable.SampleTechnicianTitle(),
			TechnicianRegistry = StringTable.SampleTechnicianRegistry(), Art = StringTable.SampleArt(),
			Zone = StringTable.SampleZone()
		});
		// There are rows + 1 strips at y = row·42, each 12 tall, because 42 is one strip plus one
		// 30-high row of lots. With count 0 there are no rows, and a single strip covers the whole
		// 120 × 12 perimeter.
		for (var row = 0; row <= rows; row++)
		{
			ReurbOps.MarkArea(d, tr, measurer,
				V(0, row * 42, 120, row * 42 + pitch),
				null, new ReurbAreaData
				{
					Kind = StringTable.AreaStreet(),
					Name = StringTable.SampleGridGlebaPrefix() + (row + 1).ToString(Ctx)
				});
		}
		var tagLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerLots(), 7);
		var settings = new LotLabelSettings(500,
			LotLabeling.Options(AnnotationHeights.Default.LotNumber,
				AnnotationHeights.Default.LotArea, AnnotationHeights.Default.LotSides,
				false, true, false,
				StringTable.LayerLabels()), true);
		for (var i = 0; i < count; i++)
		{
			// Lot i sits in row i / 10 and column i % 10; for example, i = 23 gives row 2, column
			// 3, spanning x 36–48 and y 96–126.
			var row = i / 10;
			var col = i % 10;
			var y0 = 12 + row * 42;
			var outline = V(col * pitch, y0, (col + 1) * pitch, y0 + 30);
			var polyline = outline.ToPolyline(tagLayer);
			tr.Add(polyline);
			// Blocks are lettered by row as 'A' + row, so row 2 is "C", and numbers restart at 1
			// in each row.
			var block = ((char)('A' + row)).ToString();
			var number = (col + 1).ToString(StringTable.Ordinal(), Ctx);
			// The hint (col·12 + 6, y0) is the middle of the south side, which touches the street
			// strip below the row.
			ReurbOps.RegisterLot(d, tr, measurer, settings, outline, polyline, block, number,
				V(col * pitch + pitch / 2, y0));
		}
		tr.Commit();
		return perimeter;
	}

	/// <summary>
	/// The <see cref="Build"/> sample with the perimeter widened to 280 m: an extra
	/// street, a third registration and further unregistered lot outlines.
	/// </summary>
	public static JalteTia.Core.Entities.Polyline BuildExtended(
		Document d, ITextMeasurer measurer, bool occupants = true)
	{
		// Build commits its own transaction first, and the widening happens in a second
		// transaction on the same perimeter object.
		var perimeter = Build(d, measurer, occupants);
		using var tr = d.StartTransaction(StringTable.SampleExtendedLabel());
		// Vertices are replaced in place and the entity is passed to tr.Modify, so the returned
		// polyline is still the one Build bound the nucleus to.
		perimeter.Vertices.Clear();
		perimeter.Vertices.Add(new PolylineVertex(V(0, 0)));
		perimeter.Vertices.Add(new PolylineVertex(V(280, 0)));
		perimeter.Vertices.Add(new PolylineVertex(V(280, 120)));
		perimeter.Vertices.Add(new PolylineVertex(V(0, 120)));
		perimeter.IsClosed = true;
		tr.Modify(perimeter);
		// New 12-wide street along the former east side, x 200–212, at full height.
		ReurbOps.MarkArea(d, tr, measurer, V(200, 0, 212, 120), null,
			new ReurbAreaData { Kind = StringTable.AreaStreet(), Name = StringTable.SampleNewAreaName() });
		// A third registration ring spans x 200–285, overlapping Build's second ring (x 100–205)
		// by 5 and reaching 5 past the new east side.
		ReurbOps.MarkRegistration(d, tr, V(200, -5, 285, 125), null, new ReurbRegistrationData
		{
			Registration = StringTable.SampleRegistrationExtended(), Office = StringTable.SampleOffice(),
			Cns = StringTable.SampleCns(), Owner = StringTable.SampleOwnerNew(),
			Source = StringTable.SampleRingSource()
		});
		var labelLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerLots(), 7);
		// Four 17-wide outlines fill x 212–280 between y 62 and 120 (4 · 17 = 68); they are only
		// drawn, not registered.
		for (var i = 0; i < 4; i++)
		{
			var x = 212 + i * 17;
			tr.Add(V(x, 62, x + 17, 120).ToPolyline(labelLayer));
		}
		// Three outlines of width 68/3 ≈ 22.67 split the same 68 between y 0 and 50. The double
		// literals make the division fractional, whereas 68 / 3 in integers would give 22.
		for (var i = 0; i < 3; i++)
		{
			var x = 212.0 + i * (68.0 / 3.0);
			tr.Add(V(x, 0, x + 68.0 / 3.0, 50).ToPolyline(labelLayer));
		}
		// The first rectangle continues the y 50–62 street band east of the new street. The second
		// fills the gap x 140–160 that Build left between the last lot of block 3 and the leftover
		// area. Both go on the default layer.
		tr.Add(V(212, 50, 280, 62).ToPolyline(d.DefaultLayer));
		tr.Add(V(140, 0, 160, 50).ToPolyline(d.DefaultLayer));
		tr.Commit();
		return perimeter;
	}

	/// <summary>
	/// A nucleus with <paramref name="count"/> registered 10 × 10 m lots of a
	/// single block, laid out in a near-square grid of at least ten columns.
	/// </summary>
	public static JalteTia.Core.Entities.Polyline BuildManyLots(
		Document d, ITextMeasurer measurer, int count)
	{
		// A count below one is rejected before any setting is changed or anything is drawn.
		if (count < 1)
		{
			throw new ArgumentOutOfRangeException(StringTable.GetString176());
		}
		d.Settings.Measurement = 1;
		d.Settings.InsertionUnits = 6;
		// There are at least ten columns, and more once count exceeds 100. For example, 150 lots
		// give ceil(√150) = 13 columns and ceil(150/13) = 12 rows, while 50 lots give 10 columns
		// and 5 rows.
		var cols = Math.Max(10, (int)Math.Ceiling(Math.Sqrt(count)));
		var rows = (int)Math.Ceiling(count / (double)cols);
		const double pitch = 10;
		// The margins are 10 on the left and bottom and 18 on the right; on top there is an 8-high
		// street strip plus a 10 margin. For 13 × 12 lots the perimeter is 158 × 148.
		var width = cols * pitch + 8 + 20;
		var height = rows * pitch + 8 + 20;
		using var tr = d.StartTransaction(StringTable.SampleManyLotsLabel());
		var perimeter = new LotOutline([V(0, 0), V(width, 0), V(width, height), V(0, height)])
			.ToPolyline(d.DefaultLayer);
		tr.Add(perimeter);
		var nucleus = new ReurbNucleus
		{
			Name = StringTable.SampleManyLotsNucleusName(),
			Municipality = StringTable.SampleMunicipality(), State = StringTable.SampleState(),
			Modality = StringTable.ModalityReurb(), Applicant = StringTable.SampleApplicant(),
			Technician = StringTable.SampleTechnician(),
			TechnicianTitle = StringTable.SampleTechnicianTitle(),
			TechnicianRegistry = StringTable.SampleTechnicianRegistry(), Art = StringTable.SampleArt(),
			Zone = StringTable.SampleZone(), SurveyDate = StringTable.SampleSurveyDate()
		};
		ReurbOps.SetNucleus(d, tr, perimeter, nucleus);
		// Street strip across the full width, just above the last row of lots.
		ReurbOps.MarkArea(d, tr, measurer,
			V(0, rows * pitch + 10, width, rows * pitch + 18),
			null, new ReurbAreaData
			{
				Kind = StringTable.AreaStreet(), Name = StringTable.SampleQuadraGlebaName()
			});
		var tagLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerLots(), 7);
		var settings = new LotLabelSettings(500,
			LotLabeling.Options(AnnotationHeights.Default.LotNumber,
				AnnotationHeights.Default.LotArea, AnnotationHeights.Default.LotSides,
				false, true, false,
				StringTable.LayerLabels()), true);
		for (var i = 0; i < count; i++)
		{
			var col = i % cols;
			var row = i / cols;
			// Lots fill rows from the bottom left; with 13 columns, i = 14 lands in column 1, row
			// 1, at (20, 20).
			var x0 = 10 + col * pitch;
			var y0 = 10 + row * pitch;
			var outline = V(x0, y0, x0 + pitch, y0 + pitch);
			var polyline = outline.ToPolyline(tagLayer);
			tr.Add(polyline);
			// The hint is the middle of each lot's north side.
			var hint = V(x0 + pitch / 2, y0 + pitch);
			// All lots share one block and are numbered 1 to count with LotNumberFormat.
			var number = (i + 1).ToString(StringTable.LotNumberFormat(), Ctx);
			ReurbOps.RegisterLot(d, tr, measurer, settings, outline, polyline,
				StringTable.SampleManyLotsBlock(), number, hint);
		}
		tr.Commit();
		return perimeter;
	}

	/// <summary>
	/// Five blocks of lots around two crossing streets, with a leftover and a
	/// further area at the top and, optionally, one sample occupant per lot.
	/// </summary>
	public static JalteTia.Core.Entities.Polyline BuildFiveBlocks(
		Document d, ITextMeasurer measurer, bool occupants = false)
	{
		d.Settings.Measurement = 1;
		d.Settings.InsertionUnits = 6;
		using var tr = d.StartTransaction(StringTable.SampleFiveBlocksLabel());
		// The perimeter is 232 × 190, starting at the origin.
		var perimeter = new LotOutline([V(0, 0), V(232, 0), V(232, 190), V(0, 190)])
			.ToPolyline(d.DefaultLayer);
		tr.Add(perimeter);
		var nucleus = new ReurbNucleus
		{
			Name = StringTable.SampleNucleusName(), Municipality = StringTable.SampleMunicipality(),
			State = StringTable.SampleState(),
			Modality = StringTable.ModalityReurb(), Applicant = StringTable.SampleApplicant(),
			Registrations = [StringTable.SampleRegistration()], Office = StringTable.SampleOffice(),
			District = StringTable.SampleMunicipality(), Process = StringTable.SampleProcess(),
			ApprovalDate = StringTable.SampleApprovalDate(),
			ApprovalAuthority = StringTable.SampleApprovalAuthority(),
			Technician = StringTable.SampleTechnician(),
			TechnicianTitle = StringTable.SampleTechnicianTitle(),
			TechnicianRegistry = StringTable.SampleTechnicianRegistry(), Art = StringTable.SampleArt(),
			Zone = StringTable.SampleZone(), SurveyDate = StringTable.SampleSurveyDate(),
			Book =
			[
				new ReurbConfrontant
				{
					Id = StringTable.SampleFiveBlocksConfId(), Kind = StringTable.ConfPrivate(),
					Name = StringTable.SampleBlockNucleusName(),
					Registration = StringTable.SampleBlockNucleusRegistry(),
					Office = StringTable.SampleOffice(), Address = StringTable.SampleConfrontantAddress(),
					Source = StringTable.SampleConfrontantSource(), Notice = new() { Status = StringTable.SampleNoticeSent() }
				}
			],
			PerimeterLinks =
			{
				[StringTable.GetString17()] = new ReurbSideLink
					{ Mode = StringTable.SideLinkConfrontant(), Id = StringTable.SampleFiveBlocksConfId() }
			}
		};
		ReurbOps.SetNucleus(d, tr, perimeter, nucleus);
		// Two east–west streets (y 50–62 and 130–142) and two north–south stubs at x 110–122
		// divide the lot rows. North of the upper street, x 90–160 is leftover and x 160–232 is
		// another area.
		foreach (var (kind, name, outline) in new (string, string, LotOutline)[]
		{
			(StringTable.AreaStreet(), StringTable.SampleStreetName1(), V(0, 50, 232, 62)),
			(StringTable.AreaStreet(), StringTable.SampleStreetName2(), V(110, 62, 122, 130)),
			(StringTable.AreaStreet(), StringTable.SampleStreetName3(), V(110, 0, 122, 50)),
			(StringTable.AreaStreet(), StringTable.SampleStreetName4(), V(0, 130, 232, 142)),
			(StringTable.AreaLeftOver(), StringTable.GetString11242(), V(90, 142, 160, 190)),
			(StringTable.AreaOther(), StringTable.SampleOtherAreaName(), V(160, 142, 232, 190))
		})
		{
			ReurbOps.MarkArea(d, tr, measurer, outline, null,
				new ReurbAreaData { Kind = kind, Name = name });
		}
		// One registration ring encloses the whole perimeter with a margin of 5.
		ReurbOps.MarkRegistration(d, tr, V(-5, -5, 237, 195), null, new ReurbRegistrationData
		{
			Registration = StringTable.SampleRegistration(), Office = StringTable.SampleOffice(),
			Cns = StringTable.SampleCns(), Owner = StringTable.SampleFiveBlocksOwner(),
			Source = StringTable.SampleRingSource()
		});
		var tagLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerLots(), 7);
		var settings = new LotLabelSettings(500,
			LotLabeling.Options(AnnotationHeights.Default.LotNumber,
				AnnotationHeights.Default.LotArea, AnnotationHeights.Default.LotSides,
				false, true, false,
				StringTable.LayerLabels()), true);
		var occupantCount = 0;
		// Each tuple gives the block, start x, bottom and top y, lot count, lot width, and the y
		// of the side that faces a street. Eight lots of 13.75 span 110, ending exactly at the
		// street at x = 110 or running from x = 122 to the east side at 232. Six lots of 15 span x
		// 0–90, up to the leftover area.
		foreach (var (block, x0, y0, y1, lotCount, width, front) in new (string, double, double, double, int, double, double)[]
		{
			(StringTable.SampleFiveBlock1(), 0, 62, 130, 8, 13.75, 62),
			(StringTable.SampleFiveBlock2(), 122, 62, 130, 8, 13.75, 62),
			(StringTable.SampleFiveBlock3(), 0, 0, 50, 8, 13.75, 50),
			(StringTable.SampleFiveBlock4(), 122, 0, 50, 8, 13.75, 50),
			(StringTable.SampleFiveBlock5(), 0, 142, 190, 6, 15, 142)
		})
		{
			for (var k = 0; k < lotCount; k++)
			{
				// For example, lot k = 2 of the first block spans x 27.5–41.25 and y 62–130, with
				// its hint at (34.375, 62).
				var x = x0 + k * width;
				var outline = V(x, y0, x + width, y1);
				var polygon = outline.ToPolyline(tagLayer);
				tr.Add(polygon);
				var result = ReurbOps.RegisterLot(d, tr, measurer, settings, outline, polygon,
					block, (k + 1).ToString(StringTable.Ordinal(), Ctx), V(x + width / 2, front));
				var lot = ReurbStore.LotOf(result.Lot);
				if (lot is not null)
				{
					var data = lot.Data.Clone();
					data.HouseNumber = ((k + 1) * 10).ToString(Ctx);
					data.Neighborhood = StringTable.SampleNeighborhood();
					// Only the first lot of the second block gets the alternative use.
					data.Use = block == StringTable.SampleFiveBlock2() && k == 0
						? StringTable.GetString11205() : StringTable.GetString11203();
					data.Modality = StringTable.ModalityReurb();
					ReurbStore.Write(tr, result.Lot, data);
					if (occupants)
					{
						// occupantCount runs over all five blocks, reaching 38 when every lot has
						// data, and seeds CPF, RG and the mother's name as in Build.
						occupantCount++;
						var occupant = new ReurbOccupant
						{
							Name = $"{StringTable.SampleOccupantNamePrefix()}{block}{StringTable.NameSeparator()}{(k + 1).ToString(StringTable.Ordinal())}",
							Cpf = ReurbPrivacy.FormatCpf(FakeCpf(occupantCount)),
							Rg = (1_000_000 + occupantCount).ToString(Ctx), RgIssuer = StringTable.SampleRgIssuer(),
							Profession = StringTable.SampleProfession(),
							Mother = $"{StringTable.SampleMotherNamePrefix()}{occupantCount.ToString(StringTable.Ordinal())}",
							MaritalStatus = occupantCount % 3 == 0 ? StringTable.MarriedUnspecified() : StringTable.MarriedSeparateProperty(),
							PropertyRegime = occupantCount % 3 == 0 ? StringTable.GetString11227() : string.Empty,
							Income = StringTable.SampleIncome()
						};
						if (occupant.HasPartner)
						{
							occupant.Spouse = new ReurbPerson
							{
								Name = $"{StringTable.SampleSpouseNamePrefix()}{block}{StringTable.NameSeparator()}{(k + 1).ToString(StringTable.Ordinal())}",
								Cpf = ReurbPrivacy.FormatCpf(FakeCpf(500 + occupantCount)),
								Profession = StringTable.SampleSpouseProfession()
							};
						}
						ReurbStore.WriteOccupants(tr, perimeter, nucleus, result.Lot, [occupant]);
					}
				}
			}
		}
		tr.Commit();
		return perimeter;
	}

	/// <summary>
	/// A nucleus whose perimeter has sixteen slightly wavy vertices, an axis
	/// following its south side, four streets and four registered lots.
	/// </summary>
	public static JalteTia.Core.Entities.Polyline BuildContour16(
		Document d, ITextMeasurer measurer)
	{
		d.Settings.Measurement = 1;
		d.Settings.InsertionUnits = 6;
		using var tr = d.StartTransaction(StringTable.SampleContourLabel());
		// Sixteen vertices are walked clockwise from the origin: the west side near x 0, the north
		// side near y 100, the east side near x 160, and the south side back through (110, 1) and
		// (50, −2).
		var perimeter = new LotOutline(
		[
			V(0, 0), V(-2, 25), V(2, 50), V(-3, 75), V(0, 100), V(40, 103), V(80, 98), V(120, 104),
			V(160, 100), V(162, 85), V(158, 70), V(165, 55), V(160, 40), V(160, 0), V(110, 1), V(50, -2)
		]).ToPolyline(d.DefaultLayer);
		tr.Add(perimeter);
		var nucleus = new ReurbNucleus
		{
			Name = StringTable.SampleContourNucleusName(), Municipality = StringTable.SampleMunicipality(),
			State = StringTable.SampleState(), Modality = StringTable.ModalityReurb(),
			Applicant = StringTable.SampleApplicant(),
			Registrations = [StringTable.SampleRegistration()], Office = StringTable.SampleOffice(),
			Technician = StringTable.SampleTechnician(),
			TechnicianTitle = StringTable.SampleTechnicianTitle(),
			TechnicianRegistry = StringTable.SampleTechnicianRegistry(), Art = StringTable.SampleArt(),
			Zone = StringTable.SampleZone(), SurveyDate = StringTable.SampleSurveyDate()
		};
		ReurbOps.SetNucleus(d, tr, perimeter, nucleus);
		var maingLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerMaing(), 30);
		// The axis repeats the perimeter's south vertices in west-to-east order and extends 20
		// past each end, so between x 0 and 160 it follows the south side exactly.
		var via = new LotOutline([V(-20, 0), V(0, 0), V(50, -2), V(110, 1), V(160, 0), V(220, 0)])
			.ToPolyline(maingLayer);
		via.IsClosed = false;
		tr.Add(via);
		var confrontingLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerConfronting(), 1);
		// Rectangle x 160–205, y 0.6–40, east of the south-east corner; the two notes below sit at
		// x = 183 inside it, with a fixed height of 1.3.
		tr.Add(V(160, 0.6, 205, 40).ToPolyline(confrontingLayer));
		var style = LotLabeling.EnsureStyle(d, tr, measurer);
		foreach (var (line, y) in new (string, double)[]
		{
			(StringTable.SampleContourNote1(), 24),
			(StringTable.SampleContourNote2(), 16)
		})
		{
			tr.Add(new Text(confrontingLayer, line, V(183, y), 1.3)
			{
				Style = style,
				HorizontalAlignment = TextHorizontalAlignment.Center,
				VerticalAlignment = TextVerticalAlignment.Middle,
				AlignmentPoint = V(183, y)
			});
		}
		// The registration ring encloses the perimeter with a wide margin: x −40 to 240, y −40 to
		// 140.
		ReurbOps.MarkRegistration(d, tr, V(-40, -40, 240, 140), null, new ReurbRegistrationData
		{
			Registration = StringTable.SampleRegistration(), Office = StringTable.SampleOffice(),
			Cns = StringTable.SampleCns(), Owner = StringTable.SampleFiveBlocksOwner(),
			Source = StringTable.SampleRingSource()
		});
		// The four streets form a ring around the lot row: y 45–55 and 90–96 across x 10–150, plus
		// 6-wide strips at x 4–10 and 150–156.
		foreach (var (name, outline) in new (string, LotOutline)[]
		{
			(StringTable.SampleContourStreet1(), V(10, 45, 150, 55)),
			(StringTable.SampleContourStreet2(), V(10, 90, 150, 96)),
			(StringTable.SampleContourStreet3(), V(4, 45, 10, 96)),
			(StringTable.SampleContourStreet4(), V(150, 45, 156, 96))
		})
		{
			ReurbOps.MarkArea(d, tr, measurer, outline, null,
				new ReurbAreaData { Kind = StringTable.AreaStreet(), Name = name });
		}
		var tagLayer = ReurbStore.EnsureLayer(d, tr, StringTable.LayerLots(), 7);
		var settings = new LotLabelSettings(500,
			LotLabeling.Options(AnnotationHeights.Default.LotNumber,
				AnnotationHeights.Default.LotArea, AnnotationHeights.Default.LotSides,
				false, true, false,
				StringTable.LayerLabels()), true);
		for (var i = 0; i < 4; i++)
		{
			// Four 35 × 35 lots fill x 10–150 between the two east–west streets, with hints at the
			// middle of each south side, on the street at y 45–55.
			var outline = V(10 + i * 35, 55, 45 + i * 35, 90);
			var polyline = outline.ToPolyline(tagLayer);
			tr.Add(polyline);
			ReurbOps.RegisterLot(d, tr, measurer, settings, outline, polyline,
				StringTable.SampleBlock1(), (i + 1).ToString(StringTable.Ordinal(), Ctx), V(27.5 + i * 35, 55));
		}
		tr.Commit();
		return perimeter;
	}

	/// <summary>
	/// A nucleus drawn on a distorted grid: streets, a green area and lot strips
	/// share their corners, every corner is bent by <see cref="JitterPoint"/>, so
	/// neighbouring outlines still meet exactly. Without <paramref name="register"/>
	/// only the outlines and the street names are drawn and null is returned.
	/// </summary>
	public static JalteTia.Core.Entities.Polyline BuildIrregular(
		Document d, ITextMeasurer measurer, bool register = true)
	{
		d.Settings.Measurement = 1;
		d.Settings.InsertionUnits = 6;
		// Regions are first collected as plain rectangles in grid coordinates; nothing is drawn
		// until the full corner set is known.
		var regions = new List<(string Layer, string Name, (double X, double Y)[] Ring)>();
		// Adds the four corners in the order (x0, y0), (x1, y0), (x1, y1), (x0, y1).
		void rectangle(string layer, string name, double x0, double y0, double x1, double y1)
		{
			regions.Add((layer, name, new (double X, double Y)[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) }));
		}
		// Lays rectangles side by side eastwards from x with the given widths. Each strip below
		// sums to 108, or to 64 for the short one starting at x = 44, so every strip ends at a
		// street edge.
		void strip(string block, double x, double y0, double y1, double[] widths)
		{
			foreach (var width in widths)
			{
				rectangle(StringTable.LayerLots(), block, x, y0, x + width, y1);
				x += width;
			}
		}
		// The boundary is 226 × 160. Streets are 10 wide along y 0, 70 and 150, and along x
		// 108–118 between them.
		rectangle(StringTable.LayerBoundary(), StringTable.SampleIrregularNucleusName(), 0, 0, 226, 160);
		rectangle(StringTable.LayerIrregularStreets(), StringTable.SampleIrregularStreet1(), 0, 0, 226, 10);
		rectangle(StringTable.LayerIrregularStreets(), StringTable.ResolveText10795(), 0, 70, 226, 80);
		rectangle(StringTable.LayerIrregularStreets(), StringTable.SampleIrregularStreet3(), 0, 150, 226, 160);
		rectangle(StringTable.LayerIrregularStreets(), StringTable.SampleIrregularStreet4(), 108, 10, 118, 70);
		rectangle(StringTable.LayerIrregularStreets(), StringTable.SampleIrregularStreet5(), 108, 80, 118, 150);
		// Green rectangle x 0–44, y 115–150, beside the three-lot strip that starts at x = 44.
		rectangle(StringTable.LayerGreen(), StringTable.GetString11242(), 0, 115, 44, 150);
		strip(StringTable.SampleBlock1(), 0, 10, 40, [20, 24, 18, 22, 24]);
		strip(StringTable.SampleBlock1(), 0, 40, 70, [26, 20, 22, 18, 22]);
		strip(StringTable.SampleBlock2(), 118, 10, 40, [22, 18, 24, 20, 24]);
		strip(StringTable.SampleBlock2(), 118, 40, 70, [18, 22, 20, 26, 22]);
		strip(StringTable.SampleBlock3(), 0, 80, 115, [24, 20, 22, 18, 24]);
		strip(StringTable.SampleBlock3(), 44, 115, 150, [22, 20, 22]);
		strip(StringTable.SampleBlock4(), 118, 80, 115, [18, 24, 22, 20, 24]);
		strip(StringTable.SampleBlock4(), 118, 115, 150, [22, 26, 18, 20, 22]);
		// Every region corner lying on another region's side becomes a vertex of
		// that side too, so shared borders have the same vertices after bending.
		var corners = regions.SelectMany(x => x.Ring).Distinct().ToList();
		var built = new List<(string Layer, string Name, JalteTia.Core.Entities.Polyline Polyline, LotOutline Outline)>();
		// The first transaction only draws the outlines, plus the street names when register is
		// false; nucleus, areas and lots follow in later transactions.
		using (var tr = d.StartTransaction(StringTable.SampleIrregularLabel()))
		{
			var layers = new Dictionary<string, Layer>
			{
				[StringTable.LayerBoundary()] = ReurbStore.EnsureLayer(d, tr, StringTable.LayerBoundary(), 1),
				[StringTable.LayerIrregularStreets()] = ReurbStore.EnsureLayer(d, tr, StringTable.LayerIrregularStreets(), 8),
				[StringTable.LayerGreen()] = ReurbStore.EnsureLayer(d, tr, StringTable.LayerGreen(), 3),
				[StringTable.LayerLots()] = ReurbStore.EnsureLayer(d, tr, StringTable.LayerLots(), 7)
			};
			foreach (var (layer, name, ring) in regions)
			{
				var points = new List<(double X, double Y)>();
				// For each side from start to end, start is added, followed by every other corner
				// on that segment. A cross product within 1e-9 of zero puts a corner on the line,
				// and the range checks keep it between the endpoints. Ordering by |Δx| + |Δy| from
				// start, which equals distance along these axis-parallel sides, keeps the points
				// in walking order. For example, the boundary's west side, from (0, 160) to (0,
				// 0), gains (0, 150), (0, 115), (0, 80), (0, 70), (0, 40) and (0, 10) in that
				// order.
				for (var s = 0; s < ring.Length; s++)
				{
					var start = ring[s];
					var end = ring[(s + 1) % ring.Length];
					points.Add(start);
					points.AddRange(corners
						.Where(p => p != start && p != end
							&& Math.Abs((end.X - start.X) * (p.Item2 - start.Y) - (end.Y - start.Y) * (p.Item1 - start.X)) < 1e-9
							&& p.Item1 >= Math.Min(start.X, end.X) && p.Item1 <= Math.Max(start.X, end.X)
							&& p.Item2 >= Math.Min(start.Y, end.Y) && p.Item2 <= Math.Max(start.Y, end.Y))
						.OrderBy(p => Math.Abs(p.Item1 - start.X) + Math.Abs(p.Item2 - start.Y)));
				}
				// Bending happens after the extra vertices are in place. JitterPoint depends only
				// on the point itself, so a corner shared by two regions maps to the same bent
				// point in both outlines.
				var outline = new LotOutline([.. points.Select(JitterPoint)]);
				var polyline = outline.ToPolyline(layers[layer]);
				tr.Add(polyline);
				built.Add((layer, name, polyline, outline));
			}
			// When register is false, the street and green names are drawn as rotated text between
			// two grid points that are bent the same way, so each label follows its bent strip.
			if (!register)
			{
				var style = LotLabeling.EnsureStyle(d, tr, measurer);
				foreach (var (label, x0, y0, x1, y1) in new (string, double, double, double, double)[]
				{
					(StringTable.ResolveText10795(), 30, 75, 78, 75),
					(StringTable.SampleIrregularStreet1(), 30, 5, 78, 5),
					(StringTable.SampleIrregularStreet3(), 148, 155, 196, 155),
					(StringTable.SampleIrregularStreet4(), 113, 25, 113, 55),
					(StringTable.SampleIrregularStreet5(), 113, 95, 113, 135),
					(StringTable.GetString11242(), 12, 132, 32, 132)
				})
				{
					// from and to lie on a strip's centre line, such as y = 75 for the street at y
					// 70–80. The text sits at their midpoint, and its angle is the bent direction
					// passed through LotGeometry.Readable.
					var from = JitterPoint((x0, y0));
					var to = JitterPoint((x1, y1));
					var mid = (from + to) * 0.5;
					var text = new Text(layers[StringTable.LayerIrregularStreets()], label, mid, 1.6)
					{
						Style = style,
						Rotation = LotGeometry.Readable(Math.Atan2(to.Y - from.Y, to.X - from.X)),
						HorizontalAlignment = TextHorizontalAlignment.Center,
						VerticalAlignment = TextVerticalAlignment.Middle,
						AlignmentPoint = mid
					};
					// The insert point is recomputed from the alignment point with the measurer
					// before the text is added.
					text.UpdateInsertPointFromAlignment(measurer);
					tr.Add(text);
				}
			}
			tr.Commit();
		}
		// In this case only the outlines were committed, and there is no perimeter to return.
		if (!register)
		{
			return null;
		}
		// The boundary is the only region on the boundary layer, so First finds the perimeter
		// drawn from it.
		var perimeter = built.First(x => x.Layer == StringTable.LayerBoundary()).Polyline;
		using (var tr = d.StartTransaction(StringTable.SampleIrregularNucleusLabel()))
		{
			// The project scale is set to 500 in the same transaction as the nucleus and the
			// areas.
			ProjectScale.Set(d, tr, 500);
			ReurbOps.SetNucleus(d, tr, perimeter, new ReurbNucleus
			{
				Name = StringTable.SampleIrregularNucleusName(), Municipality = StringTable.SampleMunicipality(),
				State = StringTable.SampleState(), Modality = StringTable.ModalityReurb(),
				Applicant = StringTable.SampleApplicant(),
				Registrations = [StringTable.SampleRegistration()], Office = StringTable.SampleOffice(),
				Technician = StringTable.SampleTechnician(),
				TechnicianTitle = StringTable.SampleTechnicianTitle(),
				TechnicianRegistry = StringTable.SampleTechnicianRegistry(), Art = StringTable.SampleArt(),
				Zone = StringTable.SampleZone(), SurveyDate = StringTable.SampleSurveyDate()
			});
			// Streets and the green region become areas, the green one with the leftover kind. The
			// polyline already drawn for each region is passed, not the null used in the other
			// builders.
			foreach (var (layer, name, polyline, outline) in built.Where(x =>
				x.Layer == StringTable.LayerIrregularStreets() || x.Layer == StringTable.LayerGreen()))
			{
				ReurbOps.MarkArea(d, tr, measurer, outline, polyline, new ReurbAreaData
				{
					Kind = layer == StringTable.LayerIrregularStreets()
						? StringTable.AreaStreet() : StringTable.AreaLeftOver(),
					Name = name
				});
			}
			tr.Commit();
		}
		var lotNumbers = new Dictionary<string, int>();
		// Lots are numbered per block in the order their strips were added: blocks 1, 2 and 4 get
		// 1–10, and block 3 gets 1–8 (five plus three).
		foreach (var (_, block, polyline, outline) in built.Where(x => x.Layer == StringTable.LayerLots()))
		{
			// Each lot has its own transaction and commit, so Classify sees the document with the
			// areas and every earlier lot already committed.
			using var tr = d.StartTransaction(StringTable.SampleLotLabel());
			lotNumbers[block] = lotNumbers.GetValueOrDefault(block) + 1;
			var number = lotNumbers[block];
			var classified = ReurbFrontAuto.Classify(d, outline, null);
			// The settings come from ReurbOps.LotSettings for this document instead of the fixed
			// LotLabelSettings used elsewhere, and the hint comes from the classification.
			var result = ReurbOps.RegisterLot(d, tr, measurer, ReurbOps.LotSettings(d, AnnotationHeights.Default, null),
				outline, polyline, block, number.ToString(StringTable.Ordinal(), Ctx), classified.Hint);
			var lot = ReurbStore.LotOf(result.Lot);
			if (lot is not null)
			{
				var data = lot.Data.Clone();
				// FrontOrigin records the outcome of Classify: a default Decision gives the facing
				// origin, and any other value gives the appearance origin.
				data.FrontOrigin = classified.Decision == default
					? StringTable.FrontOriginFacing() : StringTable.FrontOriginAppearance();
				ReurbStore.Write(tr, result.Lot, data);
			}
			tr.Commit();
		}
		return perimeter;
	}

	/// <summary>A made-up CPF number with valid check digits for the given seed.</summary>
	public static string FakeCpf(int seed)
	{
		// The base is 900,000,000 plus (seed · 7919) mod 99,999,999, formatted with CpfSeedFormat
		// and split into digit values; seed 1 gives 900,007,919.
		var digits = (900_000_000 + seed * 7919 % 99_999_999)
			.ToString(StringTable.CpfSeedFormat(), Ctx)
			.Select(c => c - '0')
			.ToList();
		// Two check digits come from weighted sums whose weights run from Count + 1 down to 2: 10
		// to 2 over nine digits, then 11 to 2 over ten. For the digits 900007919 the sums are 182
		// and then 227; 1820 mod 11 = 5 and 2270 mod 11 = 4, so the result ends in 54. A remainder
		// of 10 becomes 0.
		for (var round = 0; round < 2; round++)
		{
			var sum = 0;
			for (var i = 0; i < digits.Count; i++)
			{
				sum += digits[i] * (digits.Count + 1 - i);
			}
			var check = sum * 10 % 11;
			digits.Add(check == 10 ? 0 : check);
		}
		return string.Concat(digits);
	}

	/// <summary>
	/// A point on the z = 0 plane.
	/// </summary>
	static Vector3d V(double x, double y) => new(x, y, 0);

	/// <summary>
	/// Axis-aligned rectangle walked from (x0, y0) east, north and then west; with x0 &lt; x1 and
	/// y0 &lt; y1 that order is counter-clockwise.
	/// </summary>
	static LotOutline V(double x0, double y0, double x1, double y1)
		=> new([V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1)]);

	/// <summary>
	/// The invariant culture keeps number text such as house numbers and RGs independent of the
	/// current culture.
	/// </summary>
	readonly static CultureInfo Ctx = CultureInfo.InvariantCulture;

	/// <summary>Bends a grid point: a smooth wave, a small repeatable offset per
	/// point and a rotation of 7° about (300, 200), rounded to millimetres.</summary>
	internal static Vector3d JitterPoint((double X, double Y) p)
	{
		// Coordinates are rounded to tenths before hashing, so points that agree to 0.1 get the
		// same offsets; the hash mixes x and y with two large multipliers and XOR.
		var hash = (int)Math.Round(p.X * 10) * 73856093 ^ (int)Math.Round(p.Y * 10) * 19349663;
		// Bits 4–11 and 14–21 of the hash, each 0–255, map to offsets from −0.8 to +0.8. The mask
		// keeps them in that range even when the hash is negative.
		var dx = ((hash >> 4 & 255) / 255d - 0.5) * 1.6;
		var dy = ((hash >> 14 & 255) / 255d - 0.5) * 1.6;
		// The waves use the unbent coordinates: x shifts by up to 6 with y plus a shear of 0.05·y,
		// and y shifts by up to 5 with x minus 0.04·x.
		var x = p.X + 6 * Math.Sin(p.Y / 55) + 0.05 * p.Y + dx;
		var y = p.Y + 5 * Math.Sin(p.X / 70) - 0.04 * p.X + dy;
		// The angle is 7° in radians. The bent point is rotated by it and shifted by (300, 200).
		// For example, (0, 0) has hash 0, both offsets −0.8 and no wave, and ends at (299.303,
		// 199.108).
		var (sin, cos) = Math.SinCos(0.12217304763960307);
		return new Vector3d(Math.Round(300 + x * cos - y * sin, 3), Math.Round(200 + x * sin + y * cos, 3), 0);
	}
}
