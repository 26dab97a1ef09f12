# Sourced by .ci/run: installs slapd and ldap-utils when absent and starts a throwaway OpenLDAP server on
# 127.0.0.1:53389 from a generated config under a temporary folder (not the system instance), with the
# directory dc=example,dc=org (bind cn=admin,dc=example,dc=org / secret) holding two people under
# ou=people, ldap.alice / Alice#2026 and ldap.bob / Bob#2026. Tests read TEST_LDAP_SERVER,
# TEST_LDAP_BASEDN, TEST_LDAP_USER and TEST_LDAP_PASSWORD and default to these same values.
if ! command -v slapd >/dev/null && [ ! -x /usr/sbin/slapd ] || ! command -v ldapsearch >/dev/null; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q slapd ldap-utils
fi

ldaproot=$(mktemp -d /tmp/ci-ldap.XXXXXX)
mkdir -p "$ldaproot/data"
cat >"$ldaproot/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $ldaproot/slapd.pid
database mdb
suffix "dc=example,dc=org"
rootdn "cn=admin,dc=example,dc=org"
rootpw secret
directory $ldaproot/data
CONF
cat >"$ldaproot/people.ldif" <<LDIF
dn: dc=example,dc=org
objectClass: dcObject
objectClass: organization
dc: example
o: Example

dn: ou=people,dc=example,dc=org
objectClass: organizationalUnit
ou: people

dn: uid=ldap.alice,ou=people,dc=example,dc=org
objectClass: inetOrgPerson
uid: ldap.alice
cn: Alice Directory
sn: Directory
mail: alice@example.org
userPassword: Alice#2026

dn: uid=ldap.bob,ou=people,dc=example,dc=org
objectClass: inetOrgPerson
uid: ldap.bob
cn: Bob Directory
sn: Directory
mail: bob@example.org
userPassword: Bob#2026
LDIF
/usr/sbin/slapadd -f "$ldaproot/slapd.conf" -l "$ldaproot/people.ldif" >/dev/null 2>&1
/usr/sbin/slapd -f "$ldaproot/slapd.conf" -h ldap://127.0.0.1:53389/
cleanup+=("kill \$(cat $ldaproot/slapd.pid) 2>/dev/null")
for _ in $(seq 30); do
    ldapsearch -x -H ldap://127.0.0.1:53389 -b dc=example,dc=org -s base >/dev/null 2>&1 && break
    sleep 1
done

export TEST_LDAP_SERVER="127.0.0.1:53389"
export TEST_LDAP_BASEDN="dc=example,dc=org"
export TEST_LDAP_USER="cn=admin,dc=example,dc=org"
export TEST_LDAP_PASSWORD="secret"
