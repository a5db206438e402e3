using System;

namespace
JalteTia
.
Assistant
.
Engineering
;
/// <summary>
/// Sealed record: equality compares every property by value, so two inserts with identical fields
/// are equal even if built separately; any property added here joins that comparison.
/// </summary>
public
sealed
record
DocInsert
{
    // ===== Date de domeniu =====
    public
required
string
Id
{
get
;
    init
;
    }

    public
required
string
DocumentId
{
get
;
    init
;
    }

    // „" => capul listei
    public
string
After
{
get
;
    init
;
    }
    =
string
.
Empty
;

    // Rezolvarea ordinii (calculată, reproductibilă)
    public
double
Order
{
get
;
    init
;
    }

    // ===== Conținut inserat =====
    public
DocInsertKind
Kind
{
get
;
    init
;
    }

    public
string
Text
{
get
;
    init
;
    }
    =
string
.
Empty
;

    // imagine/PDF: referință la fișier pe disk
    public
string
Path
{
get
;
    init
;
    }
    =
string
.
Empty
;

    /// <summary>
    /// Page is only set by hand; if never set it stays 0.
    /// </summary>
    public
int
Page
{
get
;
    init
;
    }

    // ===== Dimensionare / aranjament =====
    public
double
WidthMm
{
get
;
    init
;
    }

    // flux/PDF continuous
    public
string
Align
{
get
;
    init
;
    }
    =
"center";

    // left|center|right
    public
bool
Border
{
get
;
    init
;
    }

    // cadru fin în jurul insertului
    public
BrandCrop
Crop
{
get
;
    init
;
    }

    // normalizare identitate client
    // ===== Provenance =====
    public
DocOrigin
Origin
{
get
;
    init
;
    }
    =
DocOrigin
.
User
;

    /// <summary>
    /// At defaults to DateTime's minimum value when not initialised.
    /// </summary>
    public
DateTime
At
{
get
;
    init
;
    }

    public
DocInsert
()
{
}
}
