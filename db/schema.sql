-- PostgreSQL schema for SubdomainPlatform: the tables and one function per SQL Server procedure the code calls
-- (run through stubs/SqlClient as SELECT * FROM api.x(name => value)). Re-runnable: tables are kept, functions replaced.
SET client_min_messages = warning;
CREATE SCHEMA IF NOT EXISTS api;

DO $$ DECLARE f regprocedure; BEGIN
  FOR f IN SELECT p.oid::regprocedure FROM pg_proc p WHERE p.pronamespace = 'api'::regnamespace LOOP
    EXECUTE 'DROP FUNCTION ' || f;
  END LOOP;
END $$;

-- One row per label of a form step (GEN_DomainSteps); ref_step_id is shared by the rows of one session.
CREATE TABLE IF NOT EXISTS api.domainstepdetails (
  id serial PRIMARY KEY,
  ref_step_id int NOT NULL DEFAULT 0,
  labelname text NOT NULL,
  labelvalues text,
  createdatetime timestamp NOT NULL DEFAULT localtimestamp,
  updateddatetime timestamp,
  sequence int NOT NULL DEFAULT 0,
  useremailid text, domainurl text, stepname text, usersessionid text, sessionid text, status text, email text);
CREATE INDEX IF NOT EXISTS domainstepdetails_session ON api.domainstepdetails (usersessionid);
CREATE SEQUENCE IF NOT EXISTS api.ref_step_id_seq;

-- Provisioned domain per session (ref_step_id of its step rows).
CREATE TABLE IF NOT EXISTS api.emailaddress (id serial PRIMARY KEY, ref_step_id int NOT NULL, useremailid text, domainurl text);

CREATE TABLE IF NOT EXISTS api.users (
  ref_user_id bigserial PRIMARY KEY, ref_domain_id bigint NOT NULL, usercode text NOT NULL, useremail text,
  firstname text, lastname text, mobilenumber text, userpassword text, isotprequired boolean NOT NULL DEFAULT true,
  createdatetime timestamp NOT NULL DEFAULT localtimestamp);
CREATE UNIQUE INDEX IF NOT EXISTS users_code ON api.users (ref_domain_id, lower(usercode));

CREATE TABLE IF NOT EXISTS api.usermastermapping (
  ref_domain_id bigint NOT NULL, ref_user_id bigint NOT NULL REFERENCES api.users, usermaster text NOT NULL, usermasterdata text,
  PRIMARY KEY (ref_user_id, usermaster));

CREATE TABLE IF NOT EXISTS api.userotp (
  id bigserial PRIMARY KEY, ref_user_id bigint NOT NULL REFERENCES api.users, otp text NOT NULL, plainotp text,
  eventidentifier text, flag text, attempts int NOT NULL DEFAULT 0, createdatetime timestamp NOT NULL DEFAULT localtimestamp);

CREATE TABLE IF NOT EXISTS api.domainswitch (
  ref_domain_id bigint NOT NULL, label_control_name text NOT NULL, switchvalue text, PRIMARY KEY (ref_domain_id, label_control_name));

CREATE TABLE IF NOT EXISTS api.gen_domainobjectrecommendation (
  id serial PRIMARY KEY, usersessionid text, stepname text, objecttype text NOT NULL, topicname text, categoryname text,
  trainingname text, objectname text, objectimage text, objectdescription text, sequence bigint, extra text, extra1 text,
  createdatetime timestamp NOT NULL DEFAULT localtimestamp, updateddatetime timestamp);

CREATE TABLE IF NOT EXISTS public.virtual_classroom_course_details (
  id serial PRIMARY KEY, sessionid text, courseid text, coursetitle text, coursesource text, courseestimatedhours text,
  courseurl text, imageurl text, imagealt text, content text);

CREATE TABLE IF NOT EXISTS public.coursecreationmetadata (
  id serial PRIMARY KEY, sessionid text, coursecontent_selected text, courselinkid text, coursetitle text, coursesource text,
  courseestimatedhours text, courseurl text, imageurl text, imagealt text, createdat timestamp);

CREATE FUNCTION api.getdomainswitchvalue(ref_domain_id bigint, label_control_name text) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT s.switchvalue FROM api.domainswitch s WHERE s.ref_domain_id = $1 AND lower(s.label_control_name) = lower($2)
$$;

-- New user: its id. Existing user (same domain, code or e-mail): minus its id, so <= 0 means "UserExists".
CREATE FUNCTION api.usersignup(ref_domain_id bigint, usercode text, useremail text, firstname text DEFAULT NULL,
  lastname text DEFAULT NULL, mobilenumber text DEFAULT NULL, userpassword text DEFAULT NULL, isotprequired boolean DEFAULT true)
RETURNS bigint LANGUAGE plpgsql AS $$
DECLARE uid bigint;
BEGIN
  SELECT u.ref_user_id INTO uid FROM api.users u
   WHERE u.ref_domain_id = $1 AND (lower(u.usercode) = lower(coalesce($2, $3)) OR lower(u.useremail) = lower($3)) ORDER BY 1 LIMIT 1;
  IF uid IS NOT NULL THEN RETURN -uid; END IF;
  INSERT INTO api.users (ref_domain_id, usercode, useremail, firstname, lastname, mobilenumber, userpassword, isotprequired)
  VALUES ($1, coalesce($2, $3), $3, $4, $5, $6, $7, coalesce($8, true)) RETURNING users.ref_user_id INTO uid;
  RETURN uid;
END $$;

CREATE FUNCTION api.importusermastermapping(ref_domain_id bigint, ref_user_id bigint, usermaster text, usermasterdata text)
RETURNS int LANGUAGE sql AS $$
  INSERT INTO api.usermastermapping VALUES ($1, $2, $3, $4)
  ON CONFLICT (ref_user_id, usermaster) DO UPDATE SET usermasterdata = excluded.usermasterdata RETURNING 1
$$;

-- Stores a new OTP (attempts start at 0); NULL when no such user.
CREATE FUNCTION api.userotprequest(ref_domain_id bigint, useremail text, usercode text, otp text, plainotp text,
  eventidentifier text DEFAULT NULL, flag text DEFAULT NULL) RETURNS text LANGUAGE plpgsql AS $$
DECLARE uid bigint;
BEGIN
  SELECT u.ref_user_id INTO uid FROM api.users u
   WHERE u.ref_domain_id = $1 AND (lower(u.useremail) = lower($2) OR lower(u.usercode) = lower($3)) ORDER BY 1 LIMIT 1;
  IF uid IS NULL THEN RETURN NULL; END IF;
  INSERT INTO api.userotp (ref_user_id, otp, plainotp, eventidentifier, flag) VALUES (uid, $4, $5, $6, $7);
  RETURN 'OTP sent successfully';
END $$;

-- The latest stored (encrypted) OTP, counting one attempt; after 5 attempts a "Maximum" message instead.
-- The user is found by e-mail, by user code, or by the value of one of their user fields (usermastermapping).
CREATE FUNCTION api.validateuserotp(ref_domain_id bigint, useremail text, usercode text DEFAULT NULL,
  userfieldvalue text DEFAULT NULL, userfieldcode text DEFAULT NULL) RETURNS text LANGUAGE plpgsql AS $$
DECLARE r api.userotp;
BEGIN
  SELECT o.* INTO r FROM api.userotp o JOIN api.users u ON u.ref_user_id = o.ref_user_id
   WHERE u.ref_domain_id = $1 AND (lower(u.useremail) = lower($2) OR lower(u.usercode) = lower($3)
     OR EXISTS (SELECT 1 FROM api.usermastermapping m WHERE m.ref_user_id = u.ref_user_id
                 AND lower(m.usermaster) = lower($5) AND lower(m.usermasterdata) = lower($4))) ORDER BY o.id DESC LIMIT 1;
  IF r.id IS NULL THEN RETURN NULL; END IF;
  IF r.attempts >= 5 THEN RETURN 'Maximum OTP attempts reached. Please request a new OTP.'; END IF;
  UPDATE api.userotp o SET attempts = o.attempts + 1 WHERE o.id = r.id;
  RETURN r.otp;
END $$;

-- Id of a provisioned domain whose first label equals the given name's (with or without suffix); NULL when free.
CREATE FUNCTION api.getdomainid(domainurl text) RETURNS int LANGUAGE sql STABLE AS $$
  SELECT min(x.id) FROM (SELECT d.id, d.domainurl FROM api.domainstepdetails d
                         UNION ALL SELECT e.ref_step_id, e.domainurl FROM api.emailaddress e) x
   WHERE coalesce(x.domainurl, '') <> ''
     AND split_part(regexp_replace(lower(trim(x.domainurl)), '^https?://', ''), '.', 1)
       = split_part(regexp_replace(lower(trim($1)), '^https?://', ''), '.', 1)
$$;

-- Upsert of one label row keyed by (session, e-mail, step, label, sequence).
CREATE FUNCTION api.addmodifydomainstep(useremailid text, stepname text, sequence bigint, labelname text,
  labelvalues text DEFAULT NULL, usersessionid text DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
DECLARE rid int;
BEGIN
  UPDATE api.domainstepdetails d SET labelvalues = $5, updateddatetime = localtimestamp
   WHERE d.usersessionid IS NOT DISTINCT FROM $6 AND lower(d.useremailid) IS NOT DISTINCT FROM lower($1)
     AND d.stepname IS NOT DISTINCT FROM $2 AND d.labelname = $4 AND d.sequence = $3;
  IF FOUND THEN RETURN; END IF;
  SELECT max(d.ref_step_id) INTO rid FROM api.domainstepdetails d WHERE d.ref_step_id > 0
     AND CASE WHEN $6 IS NULL THEN d.usersessionid IS NULL AND lower(d.useremailid) IS NOT DISTINCT FROM lower($1) ELSE d.usersessionid = $6 END;
  INSERT INTO api.domainstepdetails (ref_step_id, useremailid, stepname, sequence, labelname, labelvalues, usersessionid)
  VALUES (coalesce(rid, nextval('api.ref_step_id_seq')::int), $1, $2, $3, $4, $5, $6);
END $$;

-- Step rows of a user (and session); of all users when the e-mail is NULL.
CREATE FUNCTION api.getdomainstepdetails(useremailid text DEFAULT NULL, usersessionid text DEFAULT NULL)
RETURNS TABLE ("Id" int, "Ref_Step_ID" int, "LabelName" text, "LabelValues" text, "CreateDateTime" timestamp,
  "UpdatedDateTime" timestamp, "Sequence" int, "DomainUrl" text, "StepName" text, "UserEmailID" text, "UserSessionID" text,
  "SessionId" text, "Status" text, "Email" text)
LANGUAGE sql STABLE AS $$
  SELECT d.id, d.ref_step_id, d.labelname, d.labelvalues, d.createdatetime, d.updateddatetime, d.sequence,
         coalesce(nullif(d.domainurl, ''), (SELECT e.domainurl FROM api.emailaddress e
                                             WHERE d.ref_step_id > 0 AND e.ref_step_id = d.ref_step_id ORDER BY e.id DESC LIMIT 1)),
         d.stepname, d.useremailid, d.usersessionid, d.sessionid, d.status, d.email
    FROM api.domainstepdetails d
   WHERE ($1 IS NULL OR lower(d.useremailid) = lower($1)) AND ($2 IS NULL OR d.usersessionid = $2)
   ORDER BY d.usersessionid, d.sequence, d.id
$$;

CREATE FUNCTION api.checkuseremailregistration(useremailid text) RETURNS int LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN EXISTS (SELECT 1 FROM api.users u WHERE lower(u.useremail) = lower($1)) THEN 1 ELSE 0 END
$$;

-- Upsert of one recommended object keyed by (session, step, type, sequence, extra1); without a sequence it only
-- updates the object of that name. Empty texts keep the stored value.
CREATE FUNCTION api.addmodifydomainobjectrecommendation(usersessionid text, stepname text, objecttype text,
  topicname text DEFAULT NULL, categoryname text DEFAULT NULL, trainingname text DEFAULT NULL, objectname text DEFAULT NULL,
  objectimage text DEFAULT NULL, objectdescription text DEFAULT NULL, sequence bigint DEFAULT NULL, extra text DEFAULT NULL,
  extra1 text DEFAULT NULL) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
  UPDATE api.gen_domainobjectrecommendation r SET
     topicname = coalesce(nullif($4, ''), r.topicname), categoryname = coalesce(nullif($5, ''), r.categoryname),
     trainingname = coalesce(nullif($6, ''), r.trainingname), objectname = coalesce(nullif($7, ''), r.objectname),
     objectimage = coalesce(nullif($8, ''), r.objectimage), objectdescription = coalesce(nullif($9, ''), r.objectdescription),
     extra = coalesce(nullif($11, ''), r.extra), updateddatetime = localtimestamp
   WHERE r.usersessionid IS NOT DISTINCT FROM $1 AND r.stepname IS NOT DISTINCT FROM $2 AND r.objecttype = $3
     AND CASE WHEN $10 IS NULL THEN lower(r.objectname) = lower($7) ELSE r.sequence = $10 AND coalesce(r.extra1, '') = coalesce($12, '') END;
  IF FOUND OR $10 IS NULL THEN RETURN; END IF;
  INSERT INTO api.gen_domainobjectrecommendation (usersessionid, stepname, objecttype, topicname, categoryname, trainingname,
    objectname, objectimage, objectdescription, sequence, extra, extra1) VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12);
END $$;
