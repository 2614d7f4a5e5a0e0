-- SQL Server stand-in: the database's own user-defined functions (STR_FN_*, PO_FN_*) and the
-- procedure PRC_M_EXPITEMLIST, in PostgreSQL's dialect, worked out from the reports that call them.
-- Applied at every start, so everything is CREATE OR REPLACE.
--
-- Stock movements are the posted lines of STR_TRN_PROD (STATUS_IND = 5, the status the reports
-- treat as posted) at DN_STOCK_POST_DT / DN_STOCK_POST_TM, quantity RECPT_ISSUE_QTY x
-- UOM_CONV_FACTOR_BASE (base units), value LAND_VAL_BASE. RECPT_ISSUE_IND:
--   'Q' a store's receipt of a goods-receipt note's line (its LNK_STR_PROD_UID names the 'L' line
--   of the note, which itself moves no stock: the item ledger counts 'Q' and 'R' as receipts),
--   'R' other receipt (BASE_STR_TRN_TY_ID 'R2': transfer in): these add to stock;
--   'I' issue (BASE_STR_TRN_TY_ID 'I2': transfer out to TRANSFER_STORE_ID) and 'J', the other
--   issue kind, whose returns carry negative quantities (the consumption reports sum 'I' and 'J'
--   lines as they stand): these take from it.
-- A transfer is two postings, 'I2' in the giving store and 'R2' in the receiving one.
-- A goods-receipt line names its PO line in STR_TRN_PROD.PO_PROD_UID, a PO line its purchase-request
-- line in PO_PO_PROD.INDENT_PROD_UID (two columns schema.sql has for these functions only).
SET client_min_messages = warning;
CREATE SCHEMA IF NOT EXISTS dbo;

-- Stock of each product of a store as of a date and a cut-off within that day: '0' before the
-- day's first posting, '999999' after its last, else a time (hhmmss, or hh:mm[:ss]) up to which
-- the day's postings count; NULL or '' counts the whole day. A NULL date means no date limit.
-- One row per product the store has any posted line for (zero before its first line), or only
-- p_prod's row when it is given. S* and C* are the same stock (quantity in base units, value,
-- value / quantity): the stock summaries show both side by side and the item ledger takes its
-- closing from CQTY, so both read as the stock at that point. p_flag (the 4th argument:
-- '1', 1, '' or NULL) and p_unused are accepted and change nothing.
CREATE OR REPLACE FUNCTION dbo.str_fn_dtstockinfo_b(p_company text, p_date text, p_cutoff text,
    p_flag text, p_store text, p_unused text, p_prod text)
RETURNS TABLE (company_id varchar, store_id varchar, prod_id varchar, sqty numeric, sval numeric,
    savgrate numeric, cqty numeric, cval numeric, cavgrate numeric)
LANGUAGE sql STABLE AS $$
  WITH d AS (
    SELECT coalesce(nullif(trim(p_date), '')::date, 'infinity') AS dt,
           rpad(left(nullif(regexp_replace(p_cutoff, '\D', '', 'g'), ''), 6), 6, '0')::int AS tm
  ), m AS (   -- each line with w = +1 / -1 when it counts by then, else 0
    SELECT l.company_id, l.store_id, l.prod_id,
           coalesce(l.recpt_issue_qty, 0) * coalesce(l.uom_conv_factor_base, 1) AS qty,
           coalesce(l.land_val_base, 0) AS val,
           CASE WHEN l.dn_stock_post_dt::date < d.dt
                  OR l.dn_stock_post_dt::date = d.dt AND (d.tm IS NULL OR d.tm > 0 AND
                     rpad(left(regexp_replace(coalesce(l.dn_stock_post_tm, ''), '\D', '', 'g'), 6), 6, '0')::int <= d.tm)
                THEN CASE WHEN l.recpt_issue_ind IN ('I', 'J') THEN -1 ELSE 1 END ELSE 0 END AS w
    FROM str_trn_prod l, d
    WHERE l.company_id = p_company AND l.store_id = p_store AND (p_prod IS NULL OR l.prod_id = p_prod)
      AND l.status_ind = 5 AND l.recpt_issue_ind IN ('Q', 'R', 'I', 'J')
  ), s AS (
    SELECT company_id, store_id, prod_id, sum(w * qty) AS q, sum(w * val) AS v
    FROM m GROUP BY company_id, store_id, prod_id
  )
  SELECT company_id, store_id, prod_id, q, v, r, q, v, r
  FROM (SELECT s.*, CASE WHEN q <> 0 THEN v / q ELSE 0 END AS r FROM s) x
$$;
-- The 4th argument also comes as a bare integer (1).
CREATE OR REPLACE FUNCTION dbo.str_fn_dtstockinfo_b(p_company text, p_date text, p_cutoff text,
    p_flag integer, p_store text, p_unused text, p_prod text)
RETURNS TABLE (company_id varchar, store_id varchar, prod_id varchar, sqty numeric, sval numeric,
    savgrate numeric, cqty numeric, cval numeric, cavgrate numeric)
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.str_fn_dtstockinfo_b(p_company, p_date, p_cutoff, p_flag::text, p_store, p_unused, p_prod)
$$;

-- Movements of each product of a store posted from p_from to p_to (whole days, both included), in
-- base units and values: RQ receipts ('Q', and 'R' but transfers in), RTQ receipt returns (no
-- line kind of the program is one: 0), SIQ stock in (transfers in, 'R' with base type 'R2'),
-- IQ issues ('I' but transfers out), ITQ issue returns ('J' lines, negated), SOQ stock out
-- (transfers out, 'I' with base type 'I2'); *V the values.
-- So RQ - RTQ + SIQ - (IQ - ITQ + SOQ) is STR_FN_DTSTOCKINFO_B at (p_to, '999999') less that at
-- (p_from, '0'). One row per product that moved in the period; the last two arguments change nothing.
CREATE OR REPLACE FUNCTION dbo.str_fn_strtrnsum_b(p_company text, p_from text, p_to text,
    p_store text, p_unused1 text, p_unused2 text)
RETURNS TABLE (company_id varchar, store_id varchar, prod_id varchar,
    rq numeric, rtq numeric, siq numeric, iq numeric, itq numeric, soq numeric,
    rv numeric, rtv numeric, siv numeric, iv numeric, itv numeric, sov numeric)
LANGUAGE sql STABLE AS $$
  WITH m AS (
    SELECT l.company_id, l.store_id, l.prod_id,
           coalesce(l.recpt_issue_qty, 0) * coalesce(l.uom_conv_factor_base, 1) AS qty,
           coalesce(l.land_val_base, 0) AS val,
           CASE WHEN l.recpt_issue_ind = 'R' AND l.base_str_trn_ty_id = 'R2' THEN 'SI'
                WHEN l.recpt_issue_ind = 'I' AND l.base_str_trn_ty_id = 'I2' THEN 'SO'
                WHEN l.recpt_issue_ind IN ('Q', 'R') THEN 'R'
                WHEN l.recpt_issue_ind = 'I' THEN 'I'
                ELSE 'IT' END AS k
    FROM str_trn_prod l
    WHERE l.company_id = p_company AND l.store_id = p_store
      AND l.status_ind = 5 AND l.recpt_issue_ind IN ('Q', 'R', 'I', 'J')
      AND l.dn_stock_post_dt::date BETWEEN nullif(trim(p_from), '')::date AND nullif(trim(p_to), '')::date
  )
  SELECT company_id, store_id, prod_id,
         coalesce(sum(qty) FILTER (WHERE k = 'R'), 0), coalesce(sum(qty) FILTER (WHERE k = 'RT'), 0),
         coalesce(sum(qty) FILTER (WHERE k = 'SI'), 0), coalesce(sum(qty) FILTER (WHERE k = 'I'), 0),
         coalesce(-sum(qty) FILTER (WHERE k = 'IT'), 0), coalesce(sum(qty) FILTER (WHERE k = 'SO'), 0),
         coalesce(sum(val) FILTER (WHERE k = 'R'), 0), coalesce(sum(val) FILTER (WHERE k = 'RT'), 0),
         coalesce(sum(val) FILTER (WHERE k = 'SI'), 0), coalesce(sum(val) FILTER (WHERE k = 'I'), 0),
         coalesce(-sum(val) FILTER (WHERE k = 'IT'), 0), coalesce(sum(val) FILTER (WHERE k = 'SO'), 0)
  FROM m GROUP BY company_id, store_id, prod_id
$$;

-- The last posted transaction of a product in a store up to p_date (its whole day; NULL: no limit)
-- of kind 'R' (receipts: 'Q' and 'R'), 'I' (issues: 'I') or 'O' (any stock movement, the callers'
-- fallback when there is neither). Always exactly one row, all NULL when there is none.
-- TRN_QTY is that transaction's quantity of the product in base units; PARTY_SHRT_NM the short
-- name of its party (MST_PARTY by DN_SUB_AC_TY_IND / DN_SUB_AC_CD). The last two arguments change nothing.
CREATE OR REPLACE FUNCTION dbo.str_fn_lasttrninfo_a(p_company text, p_store text, p_prod text,
    p_kind text, p_date text, p_unused1 text, p_unused2 text)
RETURNS TABLE (disp_srno varchar, trn_qty numeric, str_trn_dt timestamp, party_shrt_nm varchar,
    stock_post_dt timestamp)
LANGUAGE sql STABLE AS $$
  SELECT t.disp_srno, t.trn_qty, t.str_trn_dt, t.party_shrt_nm, t.stock_post_dt
  FROM (SELECT 1) one LEFT JOIN LATERAL (
    SELECT l.disp_srno,
           (SELECT sum(coalesce(x.recpt_issue_qty, 0) * coalesce(x.uom_conv_factor_base, 1))
              FROM str_trn_prod x
             WHERE x.str_trn_uid = l.str_trn_uid AND x.prod_id = l.prod_id AND x.status_ind = 5) AS trn_qty,
           l.dn_str_trn_dt AS str_trn_dt, p.shrt_nm AS party_shrt_nm, l.dn_stock_post_dt AS stock_post_dt
    FROM str_trn_prod l
    LEFT JOIN mst_party p ON p.company_id = l.company_id AND p.party_ty_id = l.dn_sub_ac_ty_ind
                         AND p.party_id = l.dn_sub_ac_cd
    WHERE l.company_id = p_company AND l.store_id = p_store AND l.prod_id = p_prod AND l.status_ind = 5
      AND l.recpt_issue_ind = ANY (CASE p_kind WHEN 'R' THEN ARRAY['Q', 'R'] WHEN 'I' THEN ARRAY['I']
                                   ELSE ARRAY['Q', 'R', 'I', 'J'] END)
      AND (nullif(trim(p_date), '') IS NULL OR l.dn_stock_post_dt::date <= nullif(trim(p_date), '')::date)
    ORDER BY l.dn_stock_post_dt DESC, l.dn_stock_post_tm DESC, l.str_trn_sno DESC
    LIMIT 1) t ON true
$$;

-- The PO behind a goods-receipt line (STR_TRN_PROD.PO_PROD_UID names the PO_PO_PROD line) and the
-- purchase request behind that PO line (PO_PO_PROD.INDENT_PROD_UID names the PO_INDENT_PROD_V2
-- line). Always one row (NULLs when there is none), so CROSS APPLY keeps every line.
CREATE OR REPLACE FUNCTION dbo.str_fn_get_grnitemponos_a(p_str_prod_uid text)
RETURNS TABLE (podispno varchar, podt timestamp)
LANGUAGE sql STABLE AS $$
  SELECT string_agg(DISTINCT h.disp_sr_no, ', ')::varchar, max(h.po_dt)
  FROM str_trn_prod l
  JOIN po_po_prod pp ON pp.po_prod_uid = l.po_prod_uid
  JOIN po_po h ON h.company_id = pp.company_id AND h.unit_id = pp.unit_id AND h.po_ty_id = pp.po_ty_id
              AND h.po_no = pp.po_no
  WHERE l.str_prod_uid = p_str_prod_uid
$$;

CREATE OR REPLACE FUNCTION dbo.str_fn_get_grnitemprnos_a(p_str_prod_uid text)
RETURNS TABLE (prdispno varchar, prdt timestamp)
LANGUAGE sql STABLE AS $$
  SELECT string_agg(DISTINCT h.disp_no, ', ')::varchar, max(h.indent_dt)
  FROM str_trn_prod l
  JOIN po_po_prod pp ON pp.po_prod_uid = l.po_prod_uid
  JOIN po_indent_prod_v2 r ON r.indent_prod_uid = pp.indent_prod_uid
  JOIN po_indent h ON h.indent_trn_uid = r.indent_trn_uid
  WHERE l.str_prod_uid = p_str_prod_uid
$$;

-- The first line (lowest PROD_SNO) of a transaction: one row when it has lines. The caller
-- applies it without an alias, so its column has a name no report uses.
CREATE OR REPLACE FUNCTION dbo.str_fn_grntopitem_a(p_str_trn_uid text)
RETURNS TABLE (grntop_str_prod_uid varchar)
LANGUAGE sql STABLE AS $$
  SELECT l.str_prod_uid FROM str_trn_prod l WHERE l.str_trn_uid = p_str_trn_uid
  ORDER BY l.prod_sno, l.str_prod_uid LIMIT 1
$$;

-- A quantity as text, as fnDecimalStr (MaterialReportController.MaterialRequestAudit.cs) does it: with exactly
-- p_sdec decimals when it has no more than that (p_sdec 0 to 4); otherwise rounded to p_mdec
-- decimals (1 to 4), or as it is (at most 15 significant digits) when p_mdec is 0; else ''.
CREATE OR REPLACE FUNCTION dbo.str_fn_decimalstr(p_val numeric, p_sdec integer, p_mdec integer)
RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN p_val IS NULL THEN NULL
              WHEN p_sdec BETWEEN 0 AND 4 AND p_val = trunc(p_val, p_sdec) THEN round(p_val, p_sdec)::text
              WHEN p_mdec = 0 AND p_val = 0 THEN '0'
              WHEN p_mdec = 0 THEN trim_scale(round(p_val, greatest(0, 14 - floor(log(abs(p_val)))::int)))::text
              WHEN p_mdec BETWEEN 1 AND 4 THEN round(p_val, p_mdec)::text
              ELSE '' END
$$;

-- Status of a document ('PO', 'PR', 'MR') or of its line: a label in the first 20 characters and
-- a colour ('#rrggbb', right-aligned) in the last 10. Hold (HLD_IND 1) and return (RET_IND 1) come
-- first; the codes' labels are those of the request audit trail (MaterialReportController.MaterialRequestAudit.cs),
-- the same for the three document types. Status and hold come as int or varchar, so polymorphic.
CREATE OR REPLACE FUNCTION dbo.po_fn_status_txt(p_status anycompatible, p_type text, p_hold anyelement,
    p_ret integer)
RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$
  SELECT (rpad(s[1], 20) || lpad(s[2], 10))::varchar
  FROM (SELECT CASE WHEN trim(p_hold::text) = '1' THEN ARRAY['On Hold', '#FFA500']
                    WHEN p_ret = 1 THEN ARRAY['Returned', '#FF00FF']
                    ELSE CASE trim(p_status::text)
                           WHEN '0' THEN ARRAY['Hold', '#FFA500']
                           WHEN '1' THEN ARRAY['UnApproved', '#FFFF00']
                           WHEN '2' THEN ARRAY['Approved', '#90EE90']
                           WHEN '5' THEN ARRAY['Completed', '#87CEFA']
                           WHEN '6' THEN ARRAY['Short Closed', '#D3D3D3']
                           WHEN '8' THEN ARRAY['Deleted', '#A52A2A']
                           WHEN '9' THEN ARRAY['Cancelled', '#FF6347']
                           ELSE ARRAY[coalesce(trim(p_status::text), ''), '#FFFFFF'] END
               END AS s) x
$$;

CREATE OR REPLACE FUNCTION dbo.po_fn_itemstatus_txt(p_status anycompatible, p_type text, p_hold anyelement,
    p_ret integer)
RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$
  SELECT dbo.po_fn_status_txt(p_status, p_type, p_hold, p_ret)
$$;

-- Document numbers linked to a PO line or a purchase-request line, comma separated (NULL when none):
-- posted goods receipts ('L' lines whose PO_PROD_UID names the PO line), the request of a PO line,
-- the POs of a request line and their goods receipts.
CREATE OR REPLACE FUNCTION dbo.po_fn_get_poitemgrnos_a(p_po_prod_uid text)
RETURNS varchar
LANGUAGE sql STABLE AS $$
  SELECT string_agg(DISTINCT l.disp_srno, ', ')::varchar FROM str_trn_prod l
  WHERE l.po_prod_uid = p_po_prod_uid AND l.recpt_issue_ind = 'L' AND l.status_ind = 5
$$;

CREATE OR REPLACE FUNCTION dbo.po_fn_get_poitemprnos_a(p_po_prod_uid text)
RETURNS varchar
LANGUAGE sql STABLE AS $$
  SELECT string_agg(DISTINCT h.disp_no, ', ')::varchar
  FROM po_po_prod pp
  JOIN po_indent_prod_v2 r ON r.indent_prod_uid = pp.indent_prod_uid
  JOIN po_indent h ON h.indent_trn_uid = r.indent_trn_uid
  WHERE pp.po_prod_uid = p_po_prod_uid
$$;

CREATE OR REPLACE FUNCTION dbo.po_fn_get_pritemponos_a(p_indent_prod_uid text)
RETURNS varchar
LANGUAGE sql STABLE AS $$
  SELECT string_agg(DISTINCT h.disp_sr_no, ', ')::varchar
  FROM po_po_prod pp
  JOIN po_po h ON h.company_id = pp.company_id AND h.unit_id = pp.unit_id AND h.po_ty_id = pp.po_ty_id
              AND h.po_no = pp.po_no
  WHERE pp.indent_prod_uid = p_indent_prod_uid
$$;

CREATE OR REPLACE FUNCTION dbo.po_fn_get_pritemgrnos_a(p_indent_prod_uid text)
RETURNS varchar
LANGUAGE sql STABLE AS $$
  SELECT string_agg(DISTINCT l.disp_srno, ', ')::varchar
  FROM po_po_prod pp
  JOIN str_trn_prod l ON l.po_prod_uid = pp.po_prod_uid AND l.recpt_issue_ind = 'L' AND l.status_ind = 5
  WHERE pp.indent_prod_uid = p_indent_prod_uid
$$;

-- Status of the latest PO line raised for a request line as 'label #rrggbb' (the caller drops the
-- last 8 characters for the label and takes the last word as the colour); NULL when there is none.
CREATE OR REPLACE FUNCTION dbo.po_fn_get_pritempostatus_a(p_indent_prod_uid text)
RETURNS varchar
LANGUAGE sql STABLE AS $$
  SELECT (rtrim(left(t, 20)) || ' ' || ltrim(right(t, 10)))::varchar
  FROM (SELECT dbo.po_fn_status_txt(pp.status_ind, 'PO', pp.hld_ind, pp.ret_ind) AS t
        FROM po_po_prod pp WHERE pp.indent_prod_uid = p_indent_prod_uid
        ORDER BY pp.dn_po_dt DESC NULLS LAST, pp.po_no DESC LIMIT 1) x
$$;

-- Quantity (base units) ordered on the PO lines raised for a request line and not yet received
-- (TOT_PO_UNIT - TOT_PO_RECPT_UNIT), leaving out short-closed, deleted and cancelled lines (6, 8, 9).
CREATE OR REPLACE FUNCTION dbo.po_fn_pr_pendpoqty(p_indent_prod_uid text)
RETURNS numeric
LANGUAGE sql STABLE AS $$
  SELECT coalesce(sum(greatest(coalesce(pp.tot_po_unit, 0) - coalesce(pp.tot_po_recpt_unit, 0), 0)), 0)
  FROM po_po_prod pp
  WHERE pp.indent_prod_uid = p_indent_prod_uid AND coalesce(pp.status_ind, 0) NOT IN (6, 8, 9)
$$;

-- PRC_M_EXPITEMLIST: the expiry list of one store as of scfordt ('MM/dd/yyyy'), called by the
-- stand-in as SELECT * FROM prc_m_expitemlist(companyid => ..., ...). One row per posted receipt
-- line ('Q', 'R') with an EXPIRY_DT (its own, else its goods-receipt line's) whose quantity is still in stock at the date, taking issues
-- from the oldest receipts first: STCKQTY is what is left of that receipt, RECPTISSUE_QTY what it
-- received (both in the product's unit), AVGRATE the stock's average rate per product unit at the
-- date, VAL = STCKQTY x AVGRATE, DAYDIF the days from the date to the expiry (negative: expired).
-- prodgrid and prodids are comma lists ('' = all). Rows come grouped by product group, then by
-- expiry date and product; sorton, expitem and sortid are accepted and change nothing.
CREATE OR REPLACE FUNCTION dbo.prc_m_expitemlist(companyid text, storeid text, prodgrid text,
    prodids text, sorton text, scfordt text, expitem text, sortid text)
RETURNS TABLE (prodgr_nm varchar, prodid varchar, prodnm1 varchar, produom varchar,
    recptissue_qty numeric, expirydt varchar, avgrate numeric, strtrn_sno integer, strtrn_dt varchar,
    subac_nm varchar, stckqty numeric, prodgr_id varchar, prodsub_gr_id varchar, prodsgr_nm varchar,
    refno varchar, prodsno integer, daydif integer, val numeric)
LANGUAGE sql STABLE AS $$
  WITH stk AS (
    SELECT k.prod_id, k.sqty, k.savgrate
    FROM dbo.str_fn_dtstockinfo_b(companyid, scfordt, NULL, '', storeid, NULL, NULL) k WHERE k.sqty > 0
  ), rc AS (   -- receipts up to the date, newest first; later = received after this one
    SELECT l.*, coalesce(l.expiry_dt, (SELECT g.expiry_dt FROM str_trn_prod g WHERE g.str_prod_uid = l.lnk_str_prod_uid)) AS exp_dt,
           s.sqty, s.savgrate, coalesce(l.recpt_issue_qty, 0) * coalesce(l.uom_conv_factor_base, 1) AS qty,
           coalesce(sum(coalesce(l.recpt_issue_qty, 0) * coalesce(l.uom_conv_factor_base, 1)) OVER (
             PARTITION BY l.prod_id ORDER BY l.dn_stock_post_dt DESC, l.dn_stock_post_tm DESC,
               l.str_trn_sno DESC, l.prod_sno DESC ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING), 0) AS later
    FROM str_trn_prod l JOIN stk s ON s.prod_id = l.prod_id
    WHERE l.company_id = companyid AND l.store_id = storeid AND l.status_ind = 5
      AND l.recpt_issue_ind IN ('Q', 'R') AND l.dn_stock_post_dt::date <= scfordt::date
  )
  SELECT g.prod_gr_nm, p.prod_id, p.prod_nm1, p.prod_uom, round(r.qty / f.cf, 6),
         to_char(r.exp_dt, 'DD/MM/YYYY')::varchar, round(r.savgrate * f.cf, 6), r.str_trn_sno,
         to_char(r.dn_str_trn_dt, 'DD/MM/YYYY')::varchar, t.sub_ac_nm, round(r.left_qty / f.cf, 6),
         p.prod_gr_id, p.prod_sub_gr_id, sg.prod_sub_gr_nm, r.ref_no, r.prod_sno,
         (r.exp_dt::date - scfordt::date), round(r.left_qty * r.savgrate, 6)
  FROM (SELECT rc.*, least(qty, sqty - later) AS left_qty FROM rc) r
  JOIN mst_prod p ON p.company_id = r.company_id AND p.prod_id = r.prod_id
  LEFT JOIN mst_uom_alternative au ON au.company_id = p.company_id AND au.prod_id = p.prod_id
                                   AND au.from_uom_id = p.prod_uom AND au.to_uom_id = p.zb
  CROSS JOIN LATERAL (SELECT CASE WHEN p.prod_uom = p.zb THEN 1 ELSE coalesce(au.conv_factor, 1) END AS cf) f
  LEFT JOIN mst_prod_group g ON g.company_id = p.company_id AND g.prod_gr_id = p.prod_gr_id
  LEFT JOIN mst_prod_subgroup sg ON sg.company_id = p.company_id AND sg.prod_gr_id = p.prod_gr_id
                                 AND sg.prod_sub_gr_id = p.prod_sub_gr_id
  LEFT JOIN str_trn t ON t.str_trn_uid = r.str_trn_uid
  WHERE r.left_qty > 0 AND r.exp_dt IS NOT NULL
    AND (coalesce(trim(prodgrid), '') = '' OR p.prod_gr_id = ANY (string_to_array(replace(prodgrid, ' ', ''), ',')))
    AND (coalesce(trim(prodids), '') = '' OR p.prod_id = ANY (string_to_array(replace(prodids, ' ', ''), ',')))
  ORDER BY g.prod_gr_nm, p.prod_gr_id, r.exp_dt, p.prod_id
$$;
