<?xml version="1.0" encoding="utf-8"?>
<!-- Turns one backup report (SynchReport.GetXml) into an HTML page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>
  <xsl:template match="/report">
    <html>
      <head><title>Säkerhetskopieringsrapport</title></head>
      <body style="font-family: sans-serif; font-size: small">
        <h2>Säkerhetskopieringsrapport</h2>
        <p>Start: <xsl:value-of select="starttime"/><br/>Slut: <xsl:value-of select="endtime"/></p>
        <xsl:apply-templates select="section"/>
      </body>
    </html>
  </xsl:template>
  <xsl:template match="section">
    <h3><xsl:value-of select="name"/></h3>
    <p><xsl:value-of select="description"/></p>
    <table>
      <xsl:for-each select="results/result">
        <tr>
          <td><xsl:value-of select="description"/></td>
          <td>
            <xsl:for-each select="value">
              <xsl:if test="position() &gt; 1"><xsl:value-of select="../valueSeparator"/></xsl:if>
              <xsl:value-of select="."/>
            </xsl:for-each>
          </td>
        </tr>
      </xsl:for-each>
    </table>
    <xsl:if test="details/*">
      <table border="1" cellspacing="0" cellpadding="2">
        <tr><th>Typ</th><th>Kod</th><th>Beskrivning</th><th>Detaljer</th></tr>
        <xsl:for-each select="details/*">
          <tr>
            <td><xsl:choose>
              <xsl:when test="self::information">Information</xsl:when>
              <xsl:when test="self::warning">Varning</xsl:when>
              <xsl:otherwise>Fel</xsl:otherwise>
            </xsl:choose></td>
            <td><xsl:value-of select="code"/></td>
            <td><xsl:value-of select="description"/></td>
            <td><xsl:value-of select="details"/></td>
          </tr>
        </xsl:for-each>
      </table>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
